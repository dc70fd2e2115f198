/*
 * Lets the user save a ZIP package from a fixed web address to a chosen file, showing progress,
 * success and error panels. The click handler asks for the target path, resets the panels and
 * awaits DownloadDashboardAsync. That method streams the response to disk in 8 KB chunks and
 * updates the progress controls directly, which works because its awaits resume on the UI thread.
 * One static HttpClient serves all instances, while each dialog owns a CancellationTokenSource
 * that OnClosed cancels if a download is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GTP.Extensions;
using Microsoft.Win32;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog for downloading the GTP Dashboard ZIP file
    /// </summary>
    public partial class DashboardDownloadDialog : Window
    {
        private static readonly string DASHBOARD_DOWNLOAD_URL = Environment.GetEnvironmentVariable("GTP_DASHBOARD_URL") ?? "https://downloads.example/dashboard/Ganztagsplaner-Dashboard.zip";
        private const string DASHBOARD_FILE_NAME = "Ganztagsplaner-Dashboard.zip";

        /// <summary>
        /// Static, so repeated dialogs reuse one client rather than creating new connections each
        /// time.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private CancellationTokenSource? cancellationTokenSource;
        private string? downloadedFilePath;
        private bool isDownloading;

        /// <summary>
        /// Initializes a new instance of the DashboardDownloadDialog
        /// </summary>
        public DashboardDownloadDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Benutzer-Auswahl für Speicherort
            var saveDialog = new SaveFileDialog
            {
                Title = "GTP Dashboard speichern",
                Filter = "ZIP-Dateien (*.zip)|*.zip",
                FileName = DASHBOARD_FILE_NAME
            };

            if (saveDialog.ShowDialog(this) != true)
                return;

            // Disposes the source left from an earlier attempt before a fresh one is created for
            // this download.
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = new CancellationTokenSource();
            isDownloading = true;

            // UI aktualisieren
            DownloadButton.IsEnabled = false;
            OpenFolderButton.Visibility = Visibility.Collapsed;
            SuccessSection.Visibility = Visibility.Collapsed;
            ErrorSection.Visibility = Visibility.Collapsed;
            ProgressSection.Visibility = Visibility.Visible;
            DownloadProgressBar.Value = 0;
            ProgressText.Text = "Download wird gestartet...";

            try
            {
                // Awaited without ConfigureAwait(false), so the panel updates below run on the
                // dispatcher thread.
                await DownloadDashboardAsync(saveDialog.FileName, cancellationTokenSource.Token);
                // Recorded only after the write completed; on cancel or error the folder button
                // stays hidden.
                downloadedFilePath = saveDialog.FileName;

                ProgressSection.Visibility = Visibility.Collapsed;
                SuccessText.Text = $"Download abgeschlossen.\nFühren Sie das Setup aus dem ZIP auf dem Rechner aus, auf dem das Dashboard laufen soll (Administrator-Rechte erforderlich).";
                SuccessSection.Visibility = Visibility.Visible;
                OpenFolderButton.Visibility = Visibility.Visible;
            }
            catch (OperationCanceledException)
            {
                // Download was cancelled
                ProgressSection.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a non-success status from EnsureSuccessStatusCode or
                // a file write error, is shown with its message.
                ProgressSection.Visibility = Visibility.Collapsed;
                ErrorText.Text = $"Der Download ist fehlgeschlagen:\n{ex.Message}\n\nBitte prüfen Sie Ihre Internetverbindung und versuchen Sie es erneut.";
                ErrorSection.Visibility = Visibility.Visible;
            }
            finally
            {
                // Cleared in every outcome so OnClosed cancels nothing that has already ended and
                // a new attempt can start.
                isDownloading = false;
                DownloadButton.IsEnabled = true;
            }
        }

        private async Task DownloadDashboardAsync(string targetFilePath, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // instead of buffered whole in memory.
            using var response = await httpClient.GetAsync(DASHBOARD_DOWNLOAD_URL, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // -1 marks a missing Content-Length; then only the running byte count is shown.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            using var stream = await response.Content.ReadAsStreamAsync();
            // FileMode.Create overwrites an existing file at the chosen path; the final argument
            // enables asynchronous I/O.
            using var fileStream = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            var totalBytesRead = 0L;
            int bytesRead;

            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                totalBytesRead += bytesRead;

                if (totalBytes > 0)
                {
                    // Multiplies before dividing to keep integer precision, e.g. 5,000,000 of
                    // 20,000,000 bytes gives 500,000,000 / 20,000,000 = 25.
                    var percentage = (int)((totalBytesRead * 100) / totalBytes);
                    DownloadProgressBar.Value = percentage;
                    ProgressText.Text = $"{FormatBytes(totalBytesRead)} von {FormatBytes(totalBytes)} heruntergeladen";
                }
                else
                {
                    ProgressText.Text = $"{FormatBytes(totalBytesRead)} heruntergeladen";
                }
            }

            // Fills the bar even when the length was unknown and no percentage was shown.
            DownloadProgressBar.Value = 100;
        }

        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1, so values above half a unit
        /// move up: 1536 gives 1.5 KB and 600 gives 0.6 KB, formatted with the current culture's
        /// separator.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            decimal size = bytes;

            while (Math.Round(size / 1024) >= 1)
            {
                size /= 1024;
                order++;
            }

            return $"{size:n1} {sizes[order]}";
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The file may have been moved or deleted since the download, so its existence is
                // checked again.
                if (!string.IsNullOrEmpty(downloadedFilePath) && File.Exists(downloadedFilePath))
                {
                    // The /select switch opens the folder with the file highlighted; the quotes
                    // keep paths with spaces intact.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{downloadedFilePath}\"",
                        UseShellExecute = true
                    };
                    Process.Start(startInfo);
                }
            }
            catch (Exception)
            {
                // Ignore errors when opening folder
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling makes the pending read or write throw OperationCanceledException, which
            // the click handler catches.
            if (isDownloading)
            {
                cancellationTokenSource?.Cancel();
            }
            cancellationTokenSource?.Dispose();
            base.OnClosed(e);
        }
    }
}
