/*
 * Shows an update notice modally and lets the user either download now or be reminded later.
 * ShowUpdateDialog builds the dialog, writes the message into UpdateMessageText and blocks until
 * the dialog closes. The download button closes this dialog and then opens DownloadProgressDialog.
 * The later button stores the reminder time in the saved configuration before closing.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using GTP.Common;
using GTP.Config;
using GTP.Extensions;

namespace GTP.DialogWindows;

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

    public static void ShowUpdateDialog(Window? owner, string message)
    {
        var dialog = new UpdateAvailableDialog
        {
            Owner = owner,
            UpdateMessageText = { Text = message }
        };
        dialog.ShowDialog();
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // This dialog is closed first, and the progress dialog then gets this dialog's owner
            // rather than this dialog as its parent.
            DialogResult = true;
            Close();

            // Download-URL mit direct=1
            string downloadUrl = Consts.SERVER_BASE_URL + "/download-track.php?direct=1";

            DownloadProgressDialog.ShowDownloadDialog(Owner, downloadUrl);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Fehler beim Starten des Downloads:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        // Datum der letzten Erinnerung setzen
        try
        {
            var configService = ServiceLocator.ConfigurationService;
            // The time is stored as local time in the sortable yyyy-MM-ddTHH:mm:ss form, without
            // an offset.
            configService.Configuration.LastUpdateReminderDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            // A failing config read or save is swallowed, so the dialog still closes with
            // DialogResult false.
            configService.SaveConfiguration();
        }
        catch (Exception)
        {
            // Intentionally catching all exceptions to ensure user can proceed
        }

        DialogResult = false;
        Close();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the operating system open the link with its default handler.
            // Handled is only set when starting that process succeeds.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }
        catch (Exception)
        {
            // Intentionally catching all exceptions to ensure user can proceed
        }
    }
}
