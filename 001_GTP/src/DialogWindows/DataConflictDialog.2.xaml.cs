/*
 * Offers to reload or cancel after a data conflict. On reload, the optional callback is awaited
 * before the dialog closes with DialogResult true. ShouldReloadData records which button ended the
 * dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog shown when a data conflict is detected (DbUpdateConcurrencyException)
    /// </summary>
    public partial class DataConflictDialog : Window
    {
        private readonly Func<Task>? _reloadDataAction;

        public DataConflictDialog(Func<Task>? reloadDataAction = null)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            _reloadDataAction = reloadDataAction;
        }

        public bool ShouldReloadData { get; private set; }

        private async void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disable buttons during reload
                ReloadButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                ReloadButton.Content = "Wird neu geladen...";

                // Set before the await, so it stays true even if the reload throws and the dialog
                // remains open.
                ShouldReloadData = true;

                // Trigger data reload action with await
                if (_reloadDataAction != null)
                {
                    await _reloadDataAction();
                }

                // Close dialog
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Re-enable buttons on error
                ReloadButton.IsEnabled = true;
                // After a failure the buttons and label are restored, so the user can retry or
                // cancel from the same dialog.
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
