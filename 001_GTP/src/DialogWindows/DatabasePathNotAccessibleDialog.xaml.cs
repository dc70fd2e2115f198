/*
 * Reports that the configured database path cannot be reached and returns the user's choice
 * between quitting and continuing. The static ShowDialog builds the window, attaches an owner or
 * centers it on screen, blocks in the modal loop, and returns UserChoice. The constructor asks the
 * configuration service once whether the path is a network path. That flag selects the message
 * bound through DataContext.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;
using GTP.Config;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog shown when the database path from settings is not accessible
    /// </summary>
    public partial class DatabasePathNotAccessibleDialog : Window, INotifyPropertyChanged
    {
        private readonly string _databasePath;
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<DatabasePathNotAccessibleDialog> _logger;
        private readonly bool _isNetworkPath;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string DatabasePath => _databasePath;
        public bool IsNetworkPath => _isNetworkPath;
        
        public string NetworkPathMessage => IsNetworkPath 
            ? "Sie verwenden normalerweise eine Mehrbenutzerdatenbank (Netzwerkinstallation), aber die gemeinsame Datenbank ist vom aktuellen Standort nicht erreichbar."
            : "Die Datenbank kann unter dem angegebenen Pfad nicht erreicht werden.";

        /// <summary>
        /// Defaults to Quit, so closing the window by any means other than the continue button
        /// yields Quit.
        /// </summary>
        public DatabasePathDialogResult UserChoice { get; private set; } = DatabasePathDialogResult.Quit;

        public enum DatabasePathDialogResult
        {
            Quit,
            RestoreDefault
        }

        public DatabasePathNotAccessibleDialog(string databasePath, 
            IConfigurationService configurationService, 
            ILogger<DatabasePathNotAccessibleDialog> logger)
        {
            _databasePath = databasePath;
            _configurationService = configurationService;
            _logger = logger;
            // Evaluated only once, here. IsNetworkPath and NetworkPathMessage raise no change
            // notification, so they keep this value for the dialog's lifetime.
            _isNetworkPath = _configurationService.Configuration.IsNetworkPath(databasePath);

            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            DataContext = this;

            _logger.LogInformation("DatabasePathNotAccessibleDialog opened for path: {DatabasePath}, IsNetworkPath: {IsNetworkPath}", 
                databasePath, _isNetworkPath);
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            _logger.LogInformation("User chose to quit application");
            UserChoice = DatabasePathDialogResult.Quit;
            DialogResult = false;
            Close();
        }

        private void RestoreDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This handler changes no configuration. It only records the choice, and the log
                // text states that the switch to the local database already happened.
                _logger.LogInformation("User chose to continue with local database (already switched during startup)");
                UserChoice = DatabasePathDialogResult.RestoreDefault;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Reached if setting DialogResult or closing fails. UserChoice already holds
                // RestoreDefault at this point, and the window stays open.
                _logger.LogError(ex, "Error closing dialog");
                MessageBox.Show(this,
                    "Fehler beim Schließen des Dialogs:\n" + ex.Message,
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shows the dialog and returns the user's choice
        /// </summary>
        public static DatabasePathDialogResult ShowDialog(string databasePath, 
            IConfigurationService configurationService, 
            ILogger<DatabasePathNotAccessibleDialog> logger,
            Window? owner = null)
        {
            // The constructor logs the path and the network flag as soon as the dialog is created.
            var dialog = new DatabasePathNotAccessibleDialog(databasePath, configurationService, logger);
            
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            else
            {
                // With no owner to position against, the dialog is centered on the screen.
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            
            // Blocks until the window closes. The bool? result is ignored, and the choice is read
            // from UserChoice instead.
            dialog.ShowDialog();
            return dialog.UserChoice;
        }
    }
}
