using System;
using System.IO;
using GTP.Config;
using Serilog;
using Serilog.Events;

namespace GTP.Services;

    /// <summary>
    /// Global logging setup over Serilog's static Log.Logger. ConfigureLogging must run before the
    /// level can be changed; until then the level getters fall back to Information.
    /// </summary>
    public static class LoggingService
{
    /// <summary>
    /// Both paths stay null when setup fails before they are assigned, and the public getters then
    /// return "Not configured".
    /// </summary>
    private static string? _logDirectory;
    private static string? _currentLogFile;
    /// <summary>
    /// The switch is null until ConfigureLogging assigns it. It is never created by either fallback
    /// path, so UpdateLogLevelDynamically only logs a warning there.
    /// </summary>
    private static Serilog.Core.LoggingLevelSwitch? _levelSwitch = null;

    /// <summary>
    /// Configures Serilog logging with file, console and debug outputs using ProgramData folder.
    /// </summary>
    /// <param name="initialLogLevel">The initial log level from configuration</param>
    public static void ConfigureLogging(LogLevel initialLogLevel = LogLevel.Information)
    {
        try
        {
            // Create ProgramData logs directory for better reliability
            _logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GTP", "logs");
            // Creating the directory is a no-op when it already exists, so every start can call
            // it; a failure here drops into the Temp fallback below.
            Directory.CreateDirectory(_logDirectory);

            // Create log file with timestamp and process ID
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var processId = Environment.ProcessId;
            // The process ID keeps two instances started in the same second from writing to one
            // file. Example: gtp_2024-05-01_08-15-30_4711.log for process 4711 started at
            // 08:15:30.
            _currentLogFile = Path.Combine(_logDirectory, $"gtp_{timestamp}_{processId}.log");

            // Create dynamic level switch with initial level from configuration
            _levelSwitch = new Serilog.Core.LoggingLevelSwitch(ConvertToSerilogLevel(initialLogLevel));

            // Configure Serilog with multiple sinks
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel
                .ControlledBy(_levelSwitch)                  // Use dynamic level switch instead of fixed level
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)        // Reduce Microsoft logging noise
                .MinimumLevel.Override("System", LogEventLevel.Warning)           // Reduce System logging noise
                .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Warning) // Reduce EF Core logging noise
                .Enrich.FromLogContext()
                .Enrich.WithProperty("Application", "Ganztagsplaner")
                .Enrich.WithProperty("Version", GetApplicationVersion())
                .Enrich.WithProperty("ProcessId", Environment.ProcessId)
                .Enrich.WithProperty("MachineName", Environment.MachineName)
                .Enrich.WithProperty("UserName", Environment.UserName)
                .WriteTo.File(
                    path: _currentLogFile,
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{SourceContext}] {Message:lj} {Properties:j}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824, // 1GB
                    rollOnFileSizeLimit: false,      // No rolling - single file per session
                    retainedFileCountLimit: 31,      // Keep only last 31 files (for cleanup)
                    flushToDiskInterval: TimeSpan.FromSeconds(1))
                .WriteTo.Console(
                    restrictedToMinimumLevel: LogEventLevel.Debug,
                    outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
                .WriteTo.Debug(
                    restrictedToMinimumLevel: LogEventLevel.Debug,
                    outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // Log startup information
            Log.Information("=== Ganztagsplaner Application Starting ===");
            // Runs only after Log.Logger is replaced; logging earlier would go to Serilog's silent
            // default logger.
            Log.Information("Log file: {LogFile}", _currentLogFile);
            Log.Information("Application Version: {Version}", GetApplicationVersion());
            Log.Information("Operating System: {OS}", Environment.OSVersion);
            Log.Information("Runtime Version: {Runtime}", Environment.Version);
            Log.Information("Working Directory: {WorkingDirectory}", Environment.CurrentDirectory);
            Log.Information("Executable Location: {ExecutableLocation}", GetExecutableLocation());
            Log.Information("User: {User} on {Machine}", Environment.UserName, Environment.MachineName);
            Log.Information("Process ID: {ProcessId}", Environment.ProcessId);
            Log.Information("Command Line: {CommandLine}", Environment.CommandLine);

            // Clean up old log files
            CleanupOldLogFiles();
        }
        catch (Exception ex)
        {
            // The session file and switch are not used by either fallback logger
            _currentLogFile = null;
            _levelSwitch = null;

            // Fallback: try to log to temp directory if ProgramData fails
            try
            {
                // The name holds only a timestamp, so two processes failing in the same second
                // share one fallback file.
                var fallbackLogFile = Path.Combine(Path.GetTempPath(), $"gtp_fallback_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.File(fallbackLogFile,
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1073741824, // 1GB
                        rollOnFileSizeLimit: false, // No rolling for fallback logs
                        retainedFileCountLimit: 31)
                    .CreateLogger();

                // Logged through the fallback logger, so the original ProgramData failure ends up
                // in the Temp file.
                Log.Error(ex, "Fehler beim Konfigurieren des ProgramData-Loggings. Fallback auf Temp-Verzeichnis: {TempLogFile}", fallbackLogFile);
            }
            catch
            {
                // Final fallback - minimal logger without sinks
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Warning()
                    .CreateLogger();
                // This logger has no sinks, so the error is discarded; the call only keeps the
                // code path uniform.
                Log.Error(ex, "Fehler beim Konfigurieren des File-Loggings. Minimal-Logging aktiviert.");
            }
        }
    }

    /// <summary>
    /// Removes log files older than 30 days.
    /// </summary>
    private static void CleanupOldLogFiles()
    {
        try
        {
            // Directory.Exists returns false for a null path, so this also covers an unset
            // directory.
            if (!Directory.Exists(_logDirectory))
                return;

            // The cutoff uses local time, matching FileInfo.CreationTime. Example: at 2 March
            // 10:00 a file created on 31 January 09:00 is deleted, one created at 11:00 is kept.
            var cutoffDate = DateTime.Now.AddDays(-30);
            // The pattern also matches the current session file, but its creation time is now, so
            // it is never older than the cutoff.
            var logFiles = Directory.GetFiles(_logDirectory, "gtp_*.log");

            foreach (var logFile in logFiles)
            {
                var fileInfo = new FileInfo(logFile);
                if (fileInfo.CreationTime < cutoffDate)
                {
                    // Each delete has its own try, so a file locked by another running instance is
                    // skipped without ending the loop.
                    try
                    {
                        File.Delete(logFile);
                        Log.Debug("Alte Log-Datei gelöscht: {LogFile}", logFile);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Konnte alte Log-Datei nicht löschen: {LogFile}", logFile);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Cleanup failures only warn; startup must not fail because old logs cannot be
            // removed.
            Log.Warning(ex, "Fehler beim Bereinigen alter Log-Dateien");
        }
    }

    /// <summary>
    /// Gets the current application version from assembly.
    /// </summary>
    private static string GetApplicationVersion()
    {
        try
        {
            // Version can be null on an assembly without a version; the null coalescing and the
            // catch both yield "Unknown".
            return System.Reflection.Assembly.GetExecutingAssembly()
                       .GetName().Version?.ToString() ?? "Unknown";
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Gets the application executable location.
    /// </summary>
    private static string GetExecutableLocation()
    {
        try
        {
            // In a single-file bundle Location can be an empty string, so the startup log may show
            // an empty value here.
            return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Gets the current log file path.
    /// </summary>
    /// <returns>The path to the current log file</returns>
    public static string GetCurrentLogFile()
    {
        return _currentLogFile ?? "Not configured";
    }

    /// <summary>
    /// Gets the log directory path.
    /// </summary>
    /// <returns>The log directory path</returns>
    public static string GetLogDirectory()
    {
        return _logDirectory ?? "Not configured";
    }

    /// <summary>
    /// Updates the log level dynamically without requiring application restart.
    /// </summary>
    /// <param name="newLogLevel">The new log level to apply</param>
    public static void UpdateLogLevelDynamically(LogLevel newLogLevel)
    {
        try
        {
            // Null means ConfigureLogging never reached the switch, for example after a fallback
            // setup.
            if (_levelSwitch == null)
            {
                Log.Warning("LoggingLevelSwitch ist nicht initialisiert. LogLevel kann nicht geändert werden.");
                return;
            }

            var newSerilogLevel = ConvertToSerilogLevel(newLogLevel);
            // Setting the switch takes effect for all later events without rebuilding the logger;
            // the Microsoft and System overrides stay at Warning regardless.
            _levelSwitch.MinimumLevel = newSerilogLevel;

            Log.Information("LogLevel dynamisch geändert auf: {NewLogLevel} (Serilog: {SerilogLevel})", newLogLevel, newSerilogLevel);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Fehler beim dynamischen Ändern des LogLevels auf: {NewLogLevel}", newLogLevel);
        }
    }

    /// <summary>
    /// Gets the current log level from the level switch.
    /// </summary>
    /// <returns>The current log level</returns>
    public static LogLevel GetCurrentLogLevel()
    {
        // Before configuration, Information is reported, the same value ConfigureLogging uses by
        // default.
        if (_levelSwitch == null)
            return LogLevel.Information;

        return ConvertFromSerilogLevel(_levelSwitch.MinimumLevel);
    }

    /// <summary>
    /// Converts application LogLevel to Serilog LogEventLevel.
    /// </summary>
    /// <param name="logLevel">The application log level</param>
    /// <returns>The corresponding Serilog log event level</returns>
    private static LogEventLevel ConvertToSerilogLevel(LogLevel logLevel)
    {
        // Trace and Critical have no direct Serilog names and map to Verbose and Fatal; unknown
        // values become Information.
        return logLevel switch
        {
            LogLevel.Trace => LogEventLevel.Verbose,
            LogLevel.Debug => LogEventLevel.Debug,
            LogLevel.Information => LogEventLevel.Information,
            LogLevel.Warning => LogEventLevel.Warning,
            LogLevel.Error => LogEventLevel.Error,
            LogLevel.Critical => LogEventLevel.Fatal,
            _ => LogEventLevel.Information
        };
    }

    /// <summary>
    /// Converts Serilog LogEventLevel to application LogLevel.
    /// </summary>
    /// <param name="serilogLevel">The Serilog log event level</param>
    /// <returns>The corresponding application log level</returns>
    private static LogLevel ConvertFromSerilogLevel(LogEventLevel serilogLevel)
    {
        // Inverse of ConvertToSerilogLevel, so a level set through the switch reads back
        // unchanged.
        return serilogLevel switch
        {
            LogEventLevel.Verbose => LogLevel.Trace,
            LogEventLevel.Debug => LogLevel.Debug,
            LogEventLevel.Information => LogLevel.Information,
            LogEventLevel.Warning => LogLevel.Warning,
            LogEventLevel.Error => LogLevel.Error,
            LogEventLevel.Fatal => LogLevel.Critical,
            _ => LogLevel.Information
        };
    }

    /// <summary>
    /// Shuts down and flushes all logging.
    /// </summary>
    public static void CloseAndFlush()
    {
        try
        {
            Log.Information("=== Ganztagsplaner Application Shutting Down ===");
            // Flushes buffered file output; after this call Log.Logger no longer writes to the
            // session file.
            Log.CloseAndFlush();
        }
        catch (Exception)
        {
            // Ignore errors during shutdown
        }
    }
}
