using FontAwesome6;
using GTP.DialogWindows;
using GTP.Extensions;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog zur Anzeige des Download-, Extraktions- und Installationsfortschritts
    /// </summary>
    public partial class DownloadProgressDialog : Window
    {
        private CancellationTokenSource cancellationTokenSource;
        private static readonly HttpClient httpClient = new HttpClient();
        private string downloadUrl;
        private string tempFolderPath;
        private bool isOperationCompleted = false;

        /// <summary>
        /// Konstruktor für den DownloadProgressDialog
        /// </summary>
        public DownloadProgressDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            cancellationTokenSource = new CancellationTokenSource();

            // Erstelle einen eindeutigen temp-Ordner mit Timestamp
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            tempFolderPath = Path.Combine(Path.GetTempPath(), "GTP_Update_" + timestamp + "_" + Guid.NewGuid().ToString("N")[..8]);

            // Lösche alten Ordner falls vorhanden und erstelle neuen
            if (Directory.Exists(tempFolderPath))
            {
                try
                {
                    Directory.Delete(tempFolderPath, true);
                }
                catch
                {
                    // Falls Löschung fehlschlägt, verwende alternative Namensgebung
                    tempFolderPath = Path.Combine(Path.GetTempPath(), $"GTP_Update_{Environment.TickCount}_{Guid.NewGuid().ToString("N")[..8]}");
                }
            }
            Directory.CreateDirectory(tempFolderPath);
        }

        /// <summary>
        /// Zeigt den Download-Dialog an und startet den Update-Prozess
        /// </summary>
        /// <param name="owner">Das übergeordnete Fenster</param>
        /// <param name="downloadUrl">Die URL zum Herunterladen des Updates</param>
        public static void ShowDownloadDialog(Window owner, string downloadUrl)
        {
            var dialog = new DownloadProgressDialog
            {
                Owner = owner,
                downloadUrl = downloadUrl
            };

            dialog.Loaded += async (s, e) => await dialog.StartUpdateProcessAsync();

            dialog.ShowDialog();
        }

        /// <summary>
        /// Startet den gesamten Update-Prozess
        /// </summary>
        private async Task StartUpdateProcessAsync()
        {
            try
            {
                await DownloadUpdateAsync();
                await ExtractUpdateAsync();
                await InstallUpdateAsync();
                ShowSuccess();
            }
            catch (OperationCanceledException)
            {
                // Update wurde abgebrochen
                this.Close();
            }
            catch (Exception ex)
            {
                ShowError($"Fehler beim Update-Prozess: {ex.Message}");
            }
        }

        /// <summary>
        /// Führt den Download des Updates durch
        /// </summary>
        private async Task DownloadUpdateAsync()
        {
            try
            {
                ActivateSection(DownloadSection, DownloadIcon);
                DownloadStatusText.Text = "Download läuft...";
                DownloadDetailText.Text = "Datei wird heruntergeladen...";

                var zipFilePath = Path.Combine(tempFolderPath, "update.zip");

                using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength ?? 0;

                using var stream = await response.Content.ReadAsStreamAsync();
                using var fileStream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                
                var buffer = new byte[8192];
                long totalBytesRead = 0;
                int bytesRead;

                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationTokenSource.Token)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationTokenSource.Token);
                    totalBytesRead += bytesRead;

                    if (totalBytes > 0)
                    {
                        var progressPercentage = (int)((totalBytesRead * 100) / totalBytes);
                        DownloadProgressBar.Value = progressPercentage;
                        DownloadDetailText.Text = $"{FormatBytes(totalBytesRead)} von {FormatBytes(totalBytes)} heruntergeladen";
                    }
                    else
                    {
                        DownloadDetailText.Text = $"{FormatBytes(totalBytesRead)} heruntergeladen";
                    }
                }

                DownloadProgressBar.Value = 100;
                DownloadStatusText.Text = "Download abgeschlossen";
                DownloadDetailText.Text = "Datei erfolgreich heruntergeladen";

                CompleteSection(DownloadSection, DownloadIcon);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new Exception($"Download fehlgeschlagen: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Entpackt die heruntergeladene ZIP-Datei
        /// </summary>
        private async Task ExtractUpdateAsync()
        {
            try
            {
                ActivateSection(ExtractSection, ExtractIcon);
                ExtractStatusText.Text = "Entpackung läuft...";
                ExtractDetailText.Text = "Archive wird entpackt...";

                var zipFilePath = Path.Combine(tempFolderPath, "update.zip");
                var extractPath = Path.Combine(tempFolderPath, "extracted");
                var token = cancellationTokenSource.Token;

                await Task.Run(() =>
                {
                    if (Directory.Exists(extractPath))
                        Directory.Delete(extractPath, true);

                    ZipFile.ExtractToDirectory(zipFilePath, extractPath, true);
                }, token);

                // Simuliere Progress für Extraktion
                for (int i = 0; i <= 100; i += 10)
                {
                    ExtractProgressBar.Value = i;
                    await Task.Delay(50, token);
                }

                ExtractStatusText.Text = "Entpackung abgeschlossen";
                ExtractDetailText.Text = "Archive erfolgreich entpackt";

                CompleteSection(ExtractSection, ExtractIcon);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new Exception($"Entpackung fehlgeschlagen: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Installiert das Update
        /// </summary>
        private async Task InstallUpdateAsync()
        {
            try
            {
                ActivateSection(InstallSection, InstallIcon);
                InstallStatusText.Text = "Installation wird vorbereitet...";
                InstallDetailText.Text = "Installer wird gesucht...";

                var extractPath = Path.Combine(tempFolderPath, "extracted");
                var exeFiles = Directory.GetFiles(extractPath, "*.exe", SearchOption.AllDirectories);

                if (exeFiles.Length == 0)
                {
                    throw new Exception("Keine Installer-Datei gefunden.");
                }

                if (exeFiles.Length > 1)
                {
                    throw new Exception("Mehrere .exe Dateien gefunden. Es sollte nur eine Installer-Datei vorhanden sein.");
                }

                var setupPath = exeFiles[0];
                InstallDetailText.Text = $"Installer gefunden: {Path.GetFileName(setupPath)}";

                // Progress für Vorbereitung
                for (int i = 0; i <= 50; i += 10)
                {
                    InstallProgressBar.Value = i;
                    await Task.Delay(100, cancellationTokenSource.Token);
                }

                InstallStatusText.Text = "Installer wird gestartet...";
                InstallDetailText.Text = "Die Anwendung wird beendet und der Installer gestartet";

                // Progress für Installation vorbereiten
                for (int i = 50; i <= 100; i += 10)
                {
                    InstallProgressBar.Value = i;
                    await Task.Delay(100, cancellationTokenSource.Token);
                }

                CompleteSection(InstallSection, InstallIcon);

                // Starte den Installer mit Administratorrechten
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = setupPath,
                    UseShellExecute = true,
                    Verb = "runas"  // Fordert Administratorrechte an (UAC-Dialog)
                };

                System.Diagnostics.Process.Start(startInfo);

                // Anwendung beenden
                isOperationCompleted = true;
                await Task.Delay(1000, cancellationTokenSource.Token);
                Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new Exception($"Installation fehlgeschlagen: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Zeigt den Erfolg an
        /// </summary>
        private void ShowSuccess()
        {
            HeaderIcon.Icon = EFontAwesomeIcon.Solid_CircleCheck;
            HeaderSubtitle.Text = "Update wurde erfolgreich gestartet!";
            
            SuccessSection.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
            CloseButton.Content = "Anwendung beenden";
            
            // Zum Success-Bereich scrollen
            ScrollToActiveSection(SuccessSection);
        }

        /// <summary>
        /// Zeigt einen Fehler an
        /// </summary>
        /// <param name="errorMessage">Die Fehlermeldung</param>
        private void ShowError(string errorMessage)
        {
            HeaderIcon.Icon = EFontAwesomeIcon.Solid_TriangleExclamation;
            HeaderSubtitle.Text = "Fehler beim Update";
            ErrorMessageText.Text = errorMessage;
            
            ErrorSection.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
            
            // Zum Error-Bereich scrollen
            ScrollToActiveSection(ErrorSection);
        }

        /// <summary>
        /// Aktiviert einen Dialog-Bereich durch sanfte Opacity-Animation
        /// </summary>
        /// <param name="section">Der zu aktivierende Bereich</param>
        /// <param name="icon">Das zugehörige Icon</param>
        private void ActivateSection(FrameworkElement section, FrameworkElement icon)
        {
            section.Opacity = 1.0; // Erst auf vollständig sichtbar setzen
            
            var animation = new DoubleAnimation
            {
                From = 0.5,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(300),
                FillBehavior = FillBehavior.Stop
            };
            
            section.BeginAnimation(OpacityProperty, animation);
            
            // Aktiven Bereich in die Mitte des Scroll-Views scrollen
            ScrollToActiveSection(section);
        }

        /// <summary>
        /// Scrollt einen Bereich in die Mitte des ScrollViewer
        /// </summary>
        /// <param name="targetSection">Der zu fokussierende Bereich</param>
        private async void ScrollToActiveSection(FrameworkElement targetSection)
        {
            try
            {
                // Kurze Verzögerung für Layout-Update
                await Task.Delay(200);

                if (MainScrollViewer != null && targetSection != null)
                {
                    // Spezielle Behandlung für InstallSection - immer ganz nach unten scrollen
                    if (targetSection == InstallSection)
                    {
                        // Warten bis das Layout vollständig aktualisiert ist
                        await Task.Delay(100);
                        
                        // Zum absoluten Ende scrollen
                        double maxScrollableHeight = MainScrollViewer.ScrollableHeight;
                        if (maxScrollableHeight > 0)
                        {
                            await SmoothScrollToPosition(maxScrollableHeight);
                            return;
                        }
                    }

                    // Standard-Behandlung für andere Sections
                    await SmoothScrollToElement(targetSection);
                }
            }
            catch (Exception)
            {
                // Fehler beim Scrollen ignorieren
            }
        }

        /// <summary>
        /// Scrollt zu einer bestimmten Position
        /// </summary>
        /// <param name="targetPosition">Target-Position in Pixeln</param>
        private async Task SmoothScrollToPosition(double targetPosition)
        {
            try
            {
                var currentOffset = MainScrollViewer.VerticalOffset;
                var scrollDistance = targetPosition - currentOffset;

                var steps = 20;
                var stepSize = scrollDistance / steps;
                
                for (int i = 0; i < steps; i++)
                {
                    var newOffset = currentOffset + (stepSize * (i + 1));
                    MainScrollViewer.ScrollToVerticalOffset(newOffset);
                    await Task.Delay(20);
                }
                
                // Sicherstellen, dass wir genau an die Zielposition kommen
                MainScrollViewer.ScrollToVerticalOffset(targetPosition);
            }
            catch (Exception)
            {
                // Fehler beim Scrollen ignorieren
            }
        }

        /// <summary>
        /// Scrollt zu einem bestimmten Element
        /// </summary>
        /// <param name="targetElement">Das Element, zu dem gescrollt werden soll</param>
        private async Task SmoothScrollToElement(FrameworkElement targetElement)
        {
            try
            {
                // Position und Größe des Elements berechnen
                var elementPosition = targetElement.TransformToAncestor(MainScrollViewer).Transform(new Point(0, 0));
                // Die Position ist relativ zum sichtbaren Bereich, daher plus aktuellen Offset
                var elementTop = elementPosition.Y + MainScrollViewer.VerticalOffset;
                var elementHeight = targetElement.ActualHeight;
                var viewportHeight = MainScrollViewer.ActualHeight;
                
                double targetOffset;
                
                // Wenn das Element kleiner als der Viewport ist, zentrieren wir es
                if (elementHeight < viewportHeight * 0.6)
                {
                    // Element in die Mitte des Viewports scrollen
                    targetOffset = Math.Max(0, elementTop - (viewportHeight - elementHeight) / 2);
                }
                else
                {
                    // Für größere Elemente: oberen Rand positionieren mit kleinem Abstand
                    targetOffset = Math.Max(0, elementTop - 40);
                }
                
                // Smooth-Scrolling durch schrittweise Animation
                var currentOffset = MainScrollViewer.VerticalOffset;
                var scrollDistance = targetOffset - currentOffset;
                
                // Animation in mehreren Schritten für sanften Übergang
                var steps = 20;
                var stepSize = scrollDistance / steps;
                
                for (int i = 0; i < steps; i++)
                {
                    var newOffset = currentOffset + (stepSize * (i + 1));
                    MainScrollViewer.ScrollToVerticalOffset(newOffset);
                    await Task.Delay(20); // 20ms pro Schritt = 400ms total
                }
                
                // Sicherstellen, dass wir genau an die Zielposition kommen
                MainScrollViewer.ScrollToVerticalOffset(targetOffset);
            }
            catch (Exception)
            {
                // Fallback: einfaches BringIntoView
                targetElement.BringIntoView();
            }
        }

        /// <summary>
        /// Markiert einen Dialog-Bereich als abgeschlossen
        /// </summary>
        /// <param name="section">Der abzuschließende Bereich</param>
        /// <param name="icon">Das zugehörige Icon</param>
        private void CompleteSection(FrameworkElement section, FrameworkElement icon)
        {
        }

        /// <summary>
        /// Formatiert die Anzahl Bytes in eine lesbare Form
        /// </summary>
        /// <param name="bytes">Anzahl der Bytes</param>
        /// <returns>Formatierter String</returns>
        private string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB" };
            int i = 0;
            decimal dValue = bytes;

            while (Math.Round(dValue / 1024) >= 1)
            {
                dValue /= 1024;
                i++;
            }

            return $"{dValue:n1} {suffix[i]}";
        }

        /// <summary>
        /// Behandelt den Click-Event des Abbrechen-Buttons
        /// </summary>
        /// <param name="sender">Der Sender</param>
        /// <param name="e">Event-Argumente</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            cancellationTokenSource.Cancel();
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Behandelt den Click-Event des Wiederholen-Buttons
        /// </summary>
        /// <param name="sender">Der Sender</param>
        /// <param name="e">Event-Argumente</param>
        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // UI zurücksetzen
            ResetUI();
            
            // Neue CancellationTokenSource erstellen
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = new CancellationTokenSource();
            
            // Alten Temp-Ordner bereinigen
            CleanupTempFiles();
            
            // Neuen eindeutigen temp-Ordner erstellen
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            tempFolderPath = Path.Combine(Path.GetTempPath(), "GTP_Update_Retry_" + timestamp + "_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(tempFolderPath);
            
            // Update-Prozess neu starten
            await StartUpdateProcessAsync();
        }

        /// <summary>
        /// Behandelt den Click-Event des Schließen-Buttons
        /// </summary>
        /// <param name="sender">Der Sender</param>
        /// <param name="e">Event-Argumente</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Falls die Operation erfolgreich abgeschlossen wurde, Anwendung beenden
            if (isOperationCompleted)
            {
                Application.Current.Shutdown();
                return;
            }

            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Setzt die UI auf den Ausgangszustand zurück
        /// </summary>
        private void ResetUI()
        {
            // Sektionen auf ihre Ausgangs-Opacity setzen
            DownloadSection.Opacity = 1.0;
            ExtractSection.Opacity = 0.5;
            InstallSection.Opacity = 0.5;
            SuccessSection.Visibility = Visibility.Collapsed;
            ErrorSection.Visibility = Visibility.Collapsed;

            // Progress Bars zurücksetzen
            DownloadProgressBar.Value = 0;
            ExtractProgressBar.Value = 0;
            InstallProgressBar.Value = 0;

            // Status-Texte zurücksetzen
            DownloadStatusText.Text = "Download wird vorbereitet...";
            DownloadDetailText.Text = "Verbindung wird hergestellt...";
            ExtractStatusText.Text = "Entpackung vorbereitet";
            ExtractDetailText.Text = "Wartet auf Download...";
            InstallStatusText.Text = "Installation vorbereitet";
            InstallDetailText.Text = "Wartet auf Entpackung...";

            // Header zurücksetzen
            HeaderIcon.Icon = EFontAwesomeIcon.Solid_Download;
            HeaderSubtitle.Text = "Das Update wird heruntergeladen und installiert...";

            // Buttons zurücksetzen
            CancelButton.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Überschreibt die OnClosed-Methode um ordentlich aufzuräumen
        /// </summary>
        /// <param name="e">Event-Argumente</param>
        protected override void OnClosed(EventArgs e)
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();

            // Temp-Dateien löschen
            if (!isOperationCompleted)
                CleanupTempFiles();

            base.OnClosed(e);
        }

        /// <summary>
        /// Bereinigt temporäre Dateien
        /// </summary>
        private void CleanupTempFiles()
        {
            try
            {
                // Den spezifischen temp-Ordner dieser Session löschen
                if (Directory.Exists(tempFolderPath))
                {
                    Directory.Delete(tempFolderPath, true);
                }
            }
            catch (Exception)
            {
                // Fehler beim Löschen ignorieren
            }
            
            // Zusätzlich: Alle alten GTP_Update Ordner im Temp-Verzeichnis bereinigen (älter als 1 Tag)
            try
            {
                var tempPath = Path.GetTempPath();
                var updateFolders = Directory.GetDirectories(tempPath, "GTP_Update_*");
                
                foreach (var folder in updateFolders)
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(folder);
                        // Lösche nur Ordner, die älter als 1 Tag sind
                        if (dirInfo.CreationTime < DateTime.Now.AddDays(-1))
                        {
                            Directory.Delete(folder, true);
                        }
                    }
                    catch
                    {
                        // Einzelne Ordner ignorieren
                    }
                }
            }
            catch
            {
                // Bereinigung ignorieren
            }
        }
    }
}
