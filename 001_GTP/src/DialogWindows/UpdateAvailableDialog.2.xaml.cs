/*
 * Shows a modal notice that an update exists and offers two ways out. Download closes the dialog
 * and passes the server's download address to DownloadProgressDialog. Later stores the current
 * time in the configuration and saves it. Links in the text open in the system's default handler.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using GTP.Extensions;
using Serilog;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaction logic for UpdateAvailableDialog.xaml
    /// </summary>
    public partial class UpdateAvailableDialog : Window
    {
        public UpdateAvailableDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
        }

        /// <summary>
        /// Zeigt den Update-Dialog an
        /// </summary>
        /// <param name="owner">Besitzer-Fenster</param>
        /// <param name="message">Update-Nachricht</param>
        public static void ShowUpdateDialog(Window owner, string message)
        {
            // UpdateMessageText is the XAML element built by InitializeComponent in the
            // constructor, so it exists when the initializer sets its Text.
            var dialog = new UpdateAvailableDialog
            {
                Owner = owner,
                UpdateMessageText = { Text = message }
            };
            dialog.ShowDialog();
        }

        private void DownloadButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Setting DialogResult makes ShowDialog return true. Owner is still read
                // afterwards, so the download dialog gets the same parent window.
                DialogResult = true;
                Close();

                // Download-URL
                string downloadUrl = GTP.Common.Consts.SERVER_BASE_URL + "/download-track.php?direct=1";

                // Download-Dialog anzeigen
                DownloadProgressDialog.ShowDownloadDialog(Owner, downloadUrl);
            }
            catch (Exception startEx)
            {
                MessageBox.Show(this,
                              $"Fehler beim Starten des Downloads:\n{startEx.Message}",
                              "Fehler",
                              MessageBoxButton.OK,
                              MessageBoxImage.Error);
            }
        }

        private void LaterButton_Click(object? sender, RoutedEventArgs e)
        {
            // "Später erinnern" - Zeitstempel speichern
            try
            {
                var config = GTP.Config.ServiceLocator.ConfigurationService;
                // Stores local time to the second, with no time zone, as a text that sorts in date
                // order.
                config.Configuration.LastUpdateReminderDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                // Any failure while saving is ignored, so the dialog still closes and returns
                // false.
                config.SaveConfiguration();
            }
            catch (Exception)
            {
            }

            DialogResult = false;
            Close();
        }

        private void Hyperlink_RequestNavigate(object? sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the link with its registered
                // application.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                e.Handled = true;
            }
            catch (Exception)
            {
            }
        }
    }
}
