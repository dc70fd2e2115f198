/*
 * Shows a modal notice that the installed version is current, states that version and offers a
 * link for more information. Callers use the static ShowNoUpdateDialog overloads, which either
 * take a version string or work one out before opening the dialog.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using GTP.Config;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class NoUpdateAvailableDialog : Window
    {
        public NoUpdateAvailableDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
        }

        public static void ShowNoUpdateDialog(Window owner, string currentVersion)
        {
            // The nested initializer sets Text on the TextBlock that InitializeComponent already
            // created, which works because the constructor runs before the initializer.
            var dialog = new NoUpdateAvailableDialog
            {
                Owner = owner,
                CurrentVersionText = { Text = $"Sie nutzen aktuell Version {currentVersion} des Ganztagsplaners.\n\nIhre Software ist auf dem neuesten Stand und enthält alle verfügbaren Features und Funktionen. Es ist derzeit kein Update erforderlich." }
            };

            dialog.ShowDialog();
        }

        public static void ShowNoUpdateDialog(Window owner)
        {
            string currentVersion;
            try
            {
                if (ServiceLocator.ConfigurationService?.Configuration?.AppVersion != null)
                {
                    currentVersion = ServiceLocator.ConfigurationService.Configuration.AppVersion;
                }
                else
                {
                    currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
                }
            }
            catch
            {
                currentVersion = "1.0.0.0";
            }

            ShowNoUpdateDialog(owner, currentVersion);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URL to the shell so the system's default handler opens
                // it. Handled is set only after a successful start.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
                e.Handled = true;
            }
            catch (Exception)
            {
                // Open URL failed but don't throw - allow user to close dialog
            }
        }
    }
}
