using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace GTP.Utils
{
    /// <summary>
    /// Service for application lifecycle management including restart and forced shutdown functionality
    /// </summary>
    public static class ApplicationRestarter
    {
        /// <summary>
        /// Performs an application restart by spawning a delayed-start process and terminating current instance
        /// </summary>
        /// <param name="logger">Optional logger for restart operation tracking</param>
        /// <param name="delay">Delay in milliseconds before new instance starts (default 500ms)</param>
        /// <returns>True if restart was successful, false otherwise</returns>
        public static bool RestartApplication(ILogger? logger = null, int delay = 500)
        {
            try
            {
                logger?.LogInformation("Starting application restart process");
                
                // Get current process information
                var currentProcess = Process.GetCurrentProcess();
                var executablePath = currentProcess.MainModule?.FileName;
                
                if (string.IsNullOrEmpty(executablePath))
                {
                    logger?.LogError("Could not determine executable path for restart");
                    throw new InvalidOperationException("Could not determine executable path");
                }
                
                logger?.LogInformation("Executable path: {ExecutablePath}", executablePath);
                
                // Verify the executable exists
                if (!File.Exists(executablePath))
                {
                    logger?.LogError("Executable file not found at: {ExecutablePath}", executablePath);
                    throw new FileNotFoundException($"Executable file not found: {executablePath}");
                }
                
                // Configure new process startup info
                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.CurrentDirectory,
                    Arguments = $"/delayed-start:{delay}" // Pass delay as command line argument
                };
                
                logger?.LogInformation("Starting new application instance");
                
                // Start new process
                Process.Start(startInfo);
                
                logger?.LogInformation("New instance started, shutting down current process");
                
                // Immediately terminate current process
                Environment.Exit(0);
                
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error during application restart");
                return false;
            }
        }
        
        /// <summary>
        /// Handles restart failure by showing message and forcing shutdown
        /// </summary>
        /// <param name="ex">The exception that caused the restart failure</param>
        /// <param name="logger">Optional logger for error tracking</param>
        public static void HandleRestartFailure(Exception ex, ILogger? logger = null)
        {
            try
            {
                logger?.LogError(ex, "Application restart failed");
                
                // Show message to user
                System.Windows.MessageBox.Show(
                    $"Die Anwendung konnte nicht automatisch neu gestartet werden.\n" +
                    "Bitte starten Sie die Anwendung manuell neu.\n\n" +
                    $"Fehler: {ex.Message}",
                    "Neustart nicht möglich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception messageEx)
            {
                logger?.LogError(messageEx, "Could not show restart failure message to user");
            }
            finally
            {
                // Force shutdown after message
                Environment.Exit(1);
            }
        }
        
        /// <summary>
        /// Performs application restart with comprehensive error handling
        /// This method encapsulates both restart attempt and failure handling
        /// </summary>
        /// <param name="logger">Optional logger for restart operation tracking</param>
        /// <param name="delay">Delay in milliseconds before new instance starts</param>
        public static void RestartApplicationSafe(ILogger? logger = null, int delay = 500)
        {
            try
            {
                if (!RestartApplication(logger, delay))
                {
                    throw new InvalidOperationException("Restart operation returned false");
                }
            }
            catch (Exception ex)
            {
                HandleRestartFailure(ex, logger);
            }
        }
    }
}
