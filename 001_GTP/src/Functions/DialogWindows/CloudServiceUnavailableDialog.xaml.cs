using System;
using System.Windows;
using GTP.Config;
using GTP.Extensions;
using Microsoft.Extensions.Logging;

namespace GTP.Functions.DialogWindows
{
    /// <summary>
    /// Dialog shown when the cloud service is unavailable
    /// </summary>
    public partial class CloudServiceUnavailableDialog : Window
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<CloudServiceUnavailableDialog> _logger;

        /// <summary>
        /// Initializes the dialog with required services
        /// </summary>
        public CloudServiceUnavailableDialog(IConfigurationService configurationService, ILogger<CloudServiceUnavailableDialog> logger)
        {
            // InitializeComponent must run first so DisableCloudCheckBox and the title bar exist
            // before the services are stored.
            InitializeComponent();
            this.ApplyThemeTitleBar();

            // Both services are required; a null argument fails at construction rather than later
            // inside the click handler.
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Handle continue button click - save configuration if needed then restart
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Check if user wants to disable cloud access
                bool shouldDisableCloud = DisableCloudCheckBox.IsChecked == true;

                // Only an explicit check changes the configuration; an unchecked or indeterminate
                // toggle leaves it as it was.
                if (shouldDisableCloud)
                {
                    _logger.LogInformation("User chose to disable cloud access and restart locally");

                    // Update configuration to force local data access
                    _configurationService.Configuration.IsLocalDataAccess = true;

                    // IsRemoteDataAccess is logged right after setting IsLocalDataAccess to show
                    // whether the configuration derives one flag from the other.
                    _logger.LogDebug("IsLocalDataAccess set to: {IsLocalDataAccess}", _configurationService.Configuration.IsLocalDataAccess);
                    _logger.LogDebug("IsRemoteDataAccess is now: {IsRemoteDataAccess}", _configurationService.Configuration.IsRemoteDataAccess);

                    // Saving comes before the restart so the new process starts with local data
                    // access already persisted.
                    _configurationService.SaveConfiguration();

                    _logger.LogInformation("Cloud access disabled, configuration saved. Restarting application...");
                }
                else
                {
                    _logger.LogInformation("User chose to restart without disabling cloud access");
                    // Close dialog and restart without changing configuration
                }

                // The restart happens on both branches, so choosing not to disable cloud access
                // still relaunches the application.
                RestartApplication();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling restart button click");

                // Fallback: still restart even if configuration save failed
                try
                {
                    // If the save throws, a restart is still attempted; the saved configuration
                    // may then be unchanged.
                    RestartApplication();
                }
                catch
                {
                    // Last resort: close dialog
                    DialogResult = false;
                    Close();
                }
            }
        }

        /// <summary>
        /// Restart the application
        /// </summary>
        private void RestartApplication()
        {
            try
            {
                _logger.LogInformation("Restarting application after cloud service disable");
                // MainModule can be null, and reading it can throw, which the outer catch below
                // turns into a manual-restart close.
                var executablePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;

                if (!string.IsNullOrEmpty(executablePath))
                {
                    // The new instance is started before shutting down this one, so a failed
                    // launch throws before the current process exits.
                    System.Diagnostics.Process.Start(executablePath);
                    Application.Current?.Shutdown();
                }
                else
                {
                    _logger.LogError("Could not determine executable path for restart");
                    // Alternative: close dialog and let user restart manually
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error restarting application");
                // Close dialog anyway to let user handle restart manually
                DialogResult = true;
                Close();
            }
        }
    }
}
