/*
 * Asks whether to reload after another workstation has changed the data. Reload runs the optional
 * async action given to the constructor and then closes with a true result; Cancel closes with
 * false. ShouldReloadData lets the caller read the choice after the dialog has closed.
 */
using FontAwesome6;
using GTP.Services;
using System;
using System.Threading.Tasks;
using System.Windows;

using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class DataConflictDialog : Window
    {
        private readonly Func<Task>? _reloadDataAction;

        public DataConflictDialog(Func<Task>? reloadDataAction = null)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            _reloadDataAction = reloadDataAction;
        }

        public bool ShouldReloadData { get; private set; } = false;

        /// <summary>
        /// Both buttons are disabled while the action runs, so a second reload or a cancel cannot
        /// start mid-way. If the action throws, they are re-enabled and the error is shown, and the
        /// dialog stays open.
        /// </summary>
        private async void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disable buttons
                ReloadButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                ReloadButton.Content = "Wird neu geladen...";

                // Set flag that data should be reloaded
                ShouldReloadData = true;

                // Call reload action if provided
                if (_reloadDataAction != null)
                {
                    // Without an action only ShouldReloadData is set, and the caller does the
                    // reload.
                    await _reloadDataAction();
                }

                // Close dialog with success
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Re-enable buttons on error
                ReloadButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                ReloadButton.Content = "Jetzt neu laden";
                
                MessageBox.Show($"Fehler beim Neuladen der Daten: {ex.Message}", 
                               "Fehler", 
                               MessageBoxButton.OK, 
                               MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ShouldReloadData = false;
            DialogResult = false;
            Close();
        }
    }
}
