/*
 * Builds a zip of the newest log files plus exception and system details and uploads it in the
 * background through DiagnosticUploadService. SendAutomaticDiagnosticPackageAsync gates each call
 * with a static in-progress flag and a one-hour gap since the last successful upload, then awaits
 * CreateAutomaticDiagnosticPackageAsync. That method copies logs into a temp folder, adds
 * exception-info.txt and system-info.txt and zips the folder. The zip path goes to a Task.Run
 * block that uploads it, deletes it and clears the flag. Failures are logged or ignored and
 * swallowed, so SendAutomaticDiagnosticPackageAsync never throws to its caller.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace GTP.Services
{
    /// <summary>
    /// Automatischer Diagnose-Service für automatische Exception-Meldungen
    /// </summary>
    public class AutomaticDiagnosticService
    {
        private static readonly ILogger Logger = Log.ForContext<AutomaticDiagnosticService>();
        private readonly GTP.Config.Configuration _configuration;
        private readonly DiagnosticUploadService _uploadService;
        /// <summary>
        /// Static, so the one-hour gap is shared by every instance in the process. It starts at
        /// MinValue, so the first call always passes the interval check, and it is set only after a
        /// successful upload.
        /// </summary>
        private static DateTime _lastAutomaticUpload = DateTime.MinValue;
        /// <summary>
        /// 0 means idle and 1 means a package is being built or uploaded. It is static and changed
        /// only through Interlocked, so all instances share one flag.
        /// </summary>
        private static int _uploadInProgress;
        private static readonly TimeSpan MinimumUploadInterval = TimeSpan.FromHours(1); // Minimum 1 Stunde zwischen automatischen Uploads

        /// <summary>
        /// Initialisiert eine neue Instanz der AutomaticDiagnosticService-Klasse
        /// </summary>
        /// <param name="configuration">Die Anwendungskonfiguration</param>
        public AutomaticDiagnosticService(GTP.Config.Configuration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            // Each instance creates its own upload service; only the static fields are shared
            // between instances.
            _uploadService = new DiagnosticUploadService();
        }

        /// <summary>
        /// Versendet automatisch ein Diagnose-Paket bei einer Exception
        /// </summary>
        /// <param name="exception">Die aufgetretene Exception</param>
        /// <param name="context">Kontext-Informationen über den Fehler</param>
        public async Task SendAutomaticDiagnosticPackageAsync(Exception exception, string context = null)
        {
            try
            {
                // Atomically switches the flag from 0 to 1. If it was already 1, another call owns
                // it and this call returns without building anything, so overlapping exceptions
                // yield at most one package at a time.
                if (Interlocked.CompareExchange(ref _uploadInProgress, 1, 0) != 0)
                {
                    Logger.Debug("Automatischer Diagnose-Upload übersprungen (Upload läuft bereits)");
                    return;
                }

                // Mindestintervall zwischen automatischen Uploads prüfen
                if (DateTime.Now - _lastAutomaticUpload < MinimumUploadInterval)
                {
                    // Only one package is built and uploaded at a time; the in-progress flag is
                    // held until the background upload finishes.
                    Interlocked.Exchange(ref _uploadInProgress, 0);
                    // Example: a successful upload at 10:00 and a call at 10:40 give 40 minutes,
                    // below the one-hour minimum, so the flag just taken is released and the call
                    // ends. From 11:00 on the call proceeds.
                    Logger.Debug("Automatischer Diagnose-Upload übersprungen (zu früh nach letztem Upload)");
                    return;
                }

                // A null exception throws here at GetType. The outer catch then clears the flag
                // and logs it.
                Logger.Information("Starte automatischen Diagnose-Upload für Exception: {ExceptionType}", exception.GetType().Name);

                // Diagnose-Paket in temporärer Datei erstellen
                var diagnosticFilePath = await CreateAutomaticDiagnosticPackageAsync(exception, context);
                // A null path means there was no log folder, no log files or a build error. The
                // flag must be released on this path, because no background task exists to clear
                // it.
                if (string.IsNullOrEmpty(diagnosticFilePath) || !File.Exists(diagnosticFilePath))
                {
                    Logger.Warning("Automatisches Diagnose-Paket konnte nicht erstellt werden");
                    Interlocked.Exchange(ref _uploadInProgress, 0);
                    return;
                }

                // Upload im Hintergrund ausführen (nicht blockierend)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // IncludesDatabase is false because the package holds only logs and the
                        // two generated text files.
                        var metadata = new DiagnosticUploadService.DiagnosticMetadata
                        {
                            Version = GetApplicationVersion(),
                            LicenseOwner = _configuration?.LicenceOwner ?? "Unknown",
                            MachineName = Environment.MachineName,
                            IncludesDatabase = false
                        };

                        // Runs on a pool thread; SendAutomaticDiagnosticPackageAsync has already
                        // returned without waiting for this upload.
                        var result = await _uploadService.UploadDiagnosticPackage(diagnosticFilePath, metadata);
                        
                        if (result.Success)
                        {
                            Logger.Information("Automatisches Diagnose-Paket erfolgreich versendet");
                            // Only a successful upload starts the one-hour gap. A failed one
                            // leaves the old timestamp, so the next exception may try again at
                            // once.
                            _lastAutomaticUpload = DateTime.Now;
                        }
                        else
                        {
                            // Fehler wird nur geloggt, aber nicht dem Benutzer angezeigt
                            Logger.Debug("Automatischer Diagnose-Upload fehlgeschlagen (kein Internet?): {Error}", result.ErrorMessage);
                        }

                        // Temporäre Datei löschen
                        try
                        {
                            // The zip exists only for this upload and is removed whether the
                            // upload succeeded or not.
                            File.Delete(diagnosticFilePath);
                        }
                        catch
                        {
                            // Ignorieren, wenn Datei nicht gelöscht werden kann
                        }
                    }
                    catch (Exception ex)
                    {
                        // Alle Fehler werden geloggt, aber nicht dem Benutzer angezeigt
                        Logger.Debug(ex, "Fehler beim automatischen Diagnose-Upload (wird ignoriert)");
                        
                        // Temporäre Datei löschen
                        try
                        {
                            // Reached when building the metadata, uploading or logging threw
                            // before the delete above, so the zip may still exist.
                            if (File.Exists(diagnosticFilePath))
                            {
                                File.Delete(diagnosticFilePath);
                            }
                        }
                        catch
                        {
                            // Ignorieren
                        }
                    }
                    finally
                    {
                        // Runs on every path of the background task, so the flag taken at the top
                        // of the method is released once the upload ends.
                        Interlocked.Exchange(ref _uploadInProgress, 0);
                    }
                });
            }
            catch (Exception ex)
            {
                // Alle Fehler werden geloggt, aber nicht dem Benutzer angezeigt
                Interlocked.Exchange(ref _uploadInProgress, 0);
                // Covers failures before the background task is scheduled. The flag is cleared so
                // that a later exception can still be reported.
                Logger.Debug(ex, "Fehler im automatischen Diagnose-Service (wird ignoriert)");
            }
        }

        /// <summary>
        /// Erstellt ein Diagnose-Paket mit der Exception-Information und aktuellen Logs
        /// </summary>
        private async Task<string> CreateAutomaticDiagnosticPackageAsync(Exception exception, string context)
        {
            // The method returns this zip path, or null when there is nothing to send or any step
            // throws. The caller then owns the zip and deletes it.
            string zipPath = null;
            string tempDir = null;

            try
            {
                // Logs-Verzeichnis finden
                var logDirectory = LoggingService.GetLogDirectory();
                // A null or missing log folder ends the build with null. tempDir is still null at
                // this point, so the finally block skips cleanup.
                if (string.IsNullOrEmpty(logDirectory) || !Directory.Exists(logDirectory))
                {
                    Logger.Debug("Logs-Verzeichnis nicht gefunden für automatisches Diagnose-Paket");
                    return null;
                }

                // Nur die letzten Logs nehmen (max 3 Dateien)
                var recentLogFiles = Directory.GetFiles(logDirectory, "gtp_*.log", SearchOption.TopDirectoryOnly)
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(3)
                    .ToList();

                // Only gtp_*.log files in the top folder count, and only the three most recently
                // written; for example, five logs yield the newest three.
                if (!recentLogFiles.Any())
                {
                    Logger.Debug("Keine Log-Dateien gefunden für automatisches Diagnose-Paket");
                    return null;
                }

                // Temporäres Verzeichnis erstellen
                tempDir = Path.Combine(Path.GetTempPath(), $"GTP-AutoDiag-{Guid.NewGuid()}");
                // The GUID gives each build its own folder, so two builds never share copied
                // files.
                Directory.CreateDirectory(tempDir);

                // 1. Log-Dateien kopieren
                foreach (var logFile in recentLogFiles)
                {
                    try
                    {
                        var fileName = Path.GetFileName(logFile.FullName);
                        var targetPath = Path.Combine(tempDir, fileName);

                        // FileShare.ReadWrite lets the copy open a log that the logger still holds
                        // open for writing. A file that can't be read is skipped, so the package
                        // may hold fewer than three logs.
                        using (var sourceStream = new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var targetStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                        {
                            await sourceStream.CopyToAsync(targetStream);
                        }
                    }
                    catch
                    {
                        // Ignorieren, wenn Datei nicht kopiert werden kann
                    }
                }

                // 2. Exception-Information hinzufügen
                await CreateExceptionInfoFile(tempDir, exception, context);
                
                // 3. System-Information hinzufügen
                await CreateSystemInfoFile(tempDir);

                // ZIP-Datei erstellen
                zipPath = Path.Combine(Path.GetTempPath(), $"GTP-AutoDiag-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
                
                // A GUID in the zip name keeps packages built in the same second apart;
                // CreateFromDirectory throws if the file already exists.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                // The zip is written to the temp root, outside tempDir, so deleting tempDir in
                // finally leaves it intact.
                ZipFile.CreateFromDirectory(tempDir, zipPath);

                Logger.Debug("Automatisches Diagnose-Paket erstellt: {FilePath}", zipPath);

                return zipPath;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Fehler beim Erstellen des automatischen Diagnose-Pakets");
                return null;
            }
            finally
            {
                // Temporäres Verzeichnis aufräumen
                if (!string.IsNullOrEmpty(tempDir))
                {
                    // Runs on every path, removing the copied logs and text files. Failures to
                    // delete are ignored.
                    try
                    {
                        if (Directory.Exists(tempDir))
                        {
                            Directory.Delete(tempDir, true);
                        }
                    }
                    catch
                    {
                        // Ignorieren
                    }
                }
            }
        }

        /// <summary>
        /// Erstellt eine Datei mit Exception-Informationen
        /// </summary>
        private async Task CreateExceptionInfoFile(string tempDir, Exception exception, string context)
        {
            // Failures are ignored, so the package is still zipped without exception-info.txt.
            try
            {
                var exceptionInfoPath = Path.Combine(tempDir, "exception-info.txt");
                
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== Automatisches Diagnose-Paket (Exception) ===");
                sb.AppendLine();
                sb.AppendLine($"Zeitpunkt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"Kontext: {context ?? "(nicht angegeben)"}");
                sb.AppendLine();
                sb.AppendLine("=== Exception Details ===");
                sb.AppendLine($"Typ: {exception.GetType().FullName}");
                sb.AppendLine($"Nachricht: {exception.Message}");
                sb.AppendLine();
                sb.AppendLine("=== Stack Trace ===");
                sb.AppendLine(exception.StackTrace);
                
                // Inner Exception
                var innerEx = exception.InnerException;
                // Walks the InnerException chain and numbers each level from 1; for example, an
                // exception wrapping two nested ones produces Level 1 and Level 2 sections.
                var level = 1;
                while (innerEx != null)
                {
                    sb.AppendLine();
                    sb.AppendLine($"=== Inner Exception (Level {level}) ===");
                    sb.AppendLine($"Typ: {innerEx.GetType().FullName}");
                    sb.AppendLine($"Nachricht: {innerEx.Message}");
                    sb.AppendLine();
                    sb.AppendLine("Stack Trace:");
                    sb.AppendLine(innerEx.StackTrace);
                    
                    innerEx = innerEx.InnerException;
                    level++;
                }

                await File.WriteAllTextAsync(exceptionInfoPath, sb.ToString());
            }
            catch
            {
                // Ignorieren
            }
        }

        /// <summary>
        /// Erstellt eine Datei mit System-Informationen
        /// </summary>
        private async Task CreateSystemInfoFile(string tempDir)
        {
            // Failures are ignored, so the package is still zipped without system-info.txt.
            try
            {
                var systemInfoPath = Path.Combine(tempDir, "system-info.txt");
                
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== System-Informationen ===");
                sb.AppendLine();
                sb.AppendLine($"Version: {GetApplicationVersion()}");
                sb.AppendLine($"Lizenzinhaber: {_configuration?.LicenceOwner ?? "(nicht konfiguriert)"}");
                sb.AppendLine($"Rechnername: {Environment.MachineName}");
                sb.AppendLine($"Betriebssystem: {Environment.OSVersion}");
                sb.AppendLine($"CLR-Version: {Environment.Version}");
                sb.AppendLine($"Prozessor-Anzahl: {Environment.ProcessorCount}");
                // WorkingSet is in bytes, and two integer divisions truncate to whole MB; for
                // example, 157,810,688 bytes gives 154,112 KB and then 150 MB.
                sb.AppendLine($"Arbeitsspeicher: {Environment.WorkingSet / 1024 / 1024} MB");

                await File.WriteAllTextAsync(systemInfoPath, sb.ToString());
            }
            catch
            {
                // Ignorieren
            }
        }

        /// <summary>
        /// Holt die Anwendungsversion
        /// </summary>
        private static string GetApplicationVersion()
        {
            try
            {
                // Uses the executing assembly's version string. When the version is null, or
                // reading it throws, the application title is returned instead.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? GTP.Common.Consts.APP_TITLE;
            }
            catch
            {
                return GTP.Common.Consts.APP_TITLE;
            }
        }
    }
}
