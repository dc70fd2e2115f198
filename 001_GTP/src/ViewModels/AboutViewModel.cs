/*
 * Backs the about page: it shows the assembly version, licence owner and licence expiry from
 * configuration, and exposes commands for licence entry, renewal requests, URLs, marketing news,
 * the manual and diagnostic packages. The three licence properties are set by UpdateLicenseInfo,
 * which chains to UpdateLicenseExpiryInfo. The constructor calls it once. After a licence dialog
 * returns a validated licence, it is called again, change notifications are raised and the main
 * window is refreshed. For a diagnostic package, the options dialog comes first, then
 * CreateDiagnosticPackageInternal fills a temporary directory with log copies, an optional SQLite
 * backup and a system-info text, zips it, and either saves it locally or uploads it and deletes
 * it. Copy failures become note or error text files inside the package instead of stopping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FontAwesome6;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Gui;
using GTP.Licence;
using GTP.Notification.Models;
using GTP.Notification.Services;
using GTP.Services;
using GTP.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel für About-Seite des Ganztagsplaners
    /// </summary>
    public partial class AboutViewModel : ViewModelBase
    {
        /// <summary>
        /// All five services are injected through the constructor and never replaced. The
        /// configuration is read again on every licence or database lookup, not cached, so a newly
        /// saved licence shows up on the next UpdateLicenseInfo call.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<AboutViewModel> _logger;
        private readonly INotificationService _notificationService;
        private readonly NotificationChecker _notificationChecker;
        private readonly IManualService _manualService;

        /// <summary>
        /// The CommunityToolkit source generator turns this field into the bound AppVersion
        /// property. It is set once in the constructor and reused in the system-info file and the
        /// upload metadata.
        /// </summary>
        [ObservableProperty]
        private string _appVersion;

        /// <summary>
        /// Falls back to "Nicht lizenziert" when the configuration or its owner is null, and also
        /// when updating the licence info throws.
        /// </summary>
        [ObservableProperty]
        private string _licenceOwner;

        /// <summary>
        /// Empty when no licence key is configured or the key cannot be read. Otherwise it holds
        /// either the never-expires text or a dd.MM.yyyy expiry date.
        /// </summary>
        [ObservableProperty]
        private string _licenseExpiryText;

        /// <summary>
        /// True for a missing key, an expiring licence or an unreadable key. False only for a
        /// licence more than about 50 years from expiry, or when UpdateLicenseInfo itself fails.
        /// </summary>
        [ObservableProperty]
        private bool _showWebsiteLink;

        /// <summary>
        /// Populates the version and licence properties right away, so the page binds to filled
        /// values without waiting for a command.
        /// </summary>
        public AboutViewModel(
            IConfigurationService configurationService,
            ILogger<AboutViewModel> logger,
            INotificationService notificationService,
            NotificationChecker notificationChecker,
            IManualService manualService) : base(logger)
        {
            _configurationService = configurationService;
            _logger = logger;
            _notificationService = notificationService;
            _notificationChecker = notificationChecker;
            _manualService = manualService;

            // Verwende Licence-Informationen aus Konfiguration
            AppVersion = GetAssemblyVersion();
            // Runs after the version is set. Any failure inside it is caught and turned into
            // fallback values, so building the view model does not throw because of a bad licence
            // key.
            UpdateLicenseInfo();
        }

        /// <summary>
        /// The generator exposes this as EnterLicenseKeyCommand. It opens the shared licence entry
        /// dialog, and only a non-null validated licence leads to the success dialog and a display
        /// refresh.
        /// </summary>
        [RelayCommand]
        private void EnterLicenseKey()
        {
            try
            {
                // The log text names Administration even though the command lives on the about
                // page.
                _logger.LogInformation("License entry requested from Administration");

                // Get the MainWindow for proper dialog parenting
                var mainWindow = WindowHelper.GetSafeOwner() as MainWindow;
                // The "as MainWindow" cast also yields null when the safe owner is some other
                // window type, so this branch covers both "no window yet" and "wrong window".
                if (mainWindow == null)
                {
                    _logger.LogError("MainWindow not found or not ready");
                    DialogService.ShowError("Hauptfenster konnte nicht gefunden werden.", "Fehler");
                    return;
                }

                // Show the general license entry dialog using existing LicenceTester logic
                var validatedLicence = LicenceTester.ShowLicenseEntryDialog(mainWindow, _configurationService);

                // A null result covers both a cancelled dialog and a key that failed validation;
                // in both cases the display is left unchanged.
                if (validatedLicence != null)
                {
                    _logger.LogInformation("License successfully entered and validated");

                    // Show success dialog
                    LicenseActivationSuccessDialog.ShowSuccessDialog(validatedLicence, mainWindow);

                    // Update our display
                    UpdateLicenseInfo();
                    // The generated setters raise PropertyChanged only when a value actually
                    // changes. These explicit calls fire even when the values stayed the same, so
                    // bindings re-read them.
                    OnPropertyChanged(nameof(LicenceOwner));
                    OnPropertyChanged(nameof(LicenseExpiryText));
                    OnPropertyChanged(nameof(ShowWebsiteLink));

                    // Refresh the MainWindow UI components
                    mainWindow?.RefreshLicenseStatus();
                }
                else
                {
                    _logger.LogInformation("License entry was cancelled or failed");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the entry or success dialogs ends up here and is shown with
                // its message, so the command never throws into the UI.
                _logger.LogError(ex, "Error during license entry process");
                DialogService.ShowError(
                    $"Ein unerwarteter Fehler ist bei der Lizenzeingabe aufgetreten:\n{ex.Message}",
                    "Fehler bei Lizenzeingabe");
            }
        }

        /// <summary>
        /// Checks connectivity before anything else, then shows the renewal dialog owned by
        /// Application.Current.MainWindow instead of the safe-owner helper used elsewhere.
        /// </summary>
        [RelayCommand]
        private async Task RenewLicense()
        {
            try
            {
                _logger?.LogInformation("License renewal requested from About view");

                // Check internet connection first
                if (!await LicenseRenewalDialog.CheckInternetConnectionAsync())
                {
                    // Returns without opening the renewal dialog when the asynchronous
                    // connectivity check reports no connection.
                    DialogService.ShowError(
                        "Keine Internetverbindung verfügbar.\n\n" +
                        "Für die Lizenzverlängerung wird eine aktive Internetverbindung benötigt.\n" +
                        "Bitte prüfen Sie Ihre Verbindung und versuchen Sie es erneut.",
                        "Keine Internetverbindung");
                    return;
                }

                // Get current window for proper dialog owner
                var owner = Application.Current.MainWindow;

                // Show license renewal dialog
                bool renewalRequested = LicenseRenewalDialog.ShowRenewalDialog(owner);

                // True means a renewal request was submitted, not that a new key exists. The
                // message says the key arrives later, so the licence display is deliberately not
                // refreshed here.
                if (renewalRequested)
                {
                    _logger?.LogInformation("License renewal completed successfully");
                    DialogService.ShowInfo(
                        "Ihre 1-Jahres-Lizenzverlängerung wurde erfolgreich beantragt!\n\n" +
                        "Sie erhalten in Kürze eine Bestätigungs-E-Mail mit:\n" +
                        "• Bankverbindung für die Überweisung\n" +
                        "• Verwendungszweck für die Zahlung\n" +
                        "• Weitere Informationen zum Ablauf\n\n" +
                        "Der neue Lizenzschlüssel wird nach Zahlungseingang per E-Mail zugesendet.\n" +
                        "Ihre aktuellen Daten bleiben vollständig erhalten!",
                        "Lizenzverlängerung beantragt",
                        "Verstanden",
                        EFontAwesomeIcon.Regular_FileLines);
                }
                else
                {
                    _logger?.LogInformation("License renewal was cancelled");
                }
            }
            catch (Exception ex)
            {
                // Failures of the connectivity check or the dialog are logged and shown as an
                // error dialog with the exception message.
                _logger?.LogError(ex, "Error during license renewal process");
                DialogService.ShowError(
                    $"Ein unerwarteter Fehler ist bei der Lizenzverlängerung aufgetreten:\n{ex.Message}",
                    "Fehler bei Lizenzverlängerung");
            }
        }

        private string GetAssemblyVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unbekannt";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading assembly version");
                return "Unbekannt";
            }
        }

        /// <summary>
        /// Sets the owner first and then the expiry fields. If either step throws, all three
        /// properties are reset to the unlicensed state with the website link hidden.
        /// </summary>
        private void UpdateLicenseInfo()
        {
            try
            {
                // 🔧 Informationen aus Konfiguration (bereits validiert!)
                LicenceOwner = _configurationService?.Configuration?.LicenceOwner ?? "Nicht lizenziert";

                // 🔧 Lizenz-Ablauf und Website-Link nur bei zeitlichen Lizenzen
                UpdateLicenseExpiryInfo();
            }
            catch (Exception ex)
            {
                // Reached only by failures outside UpdateLicenseExpiryInfo, because that method
                // catches its own errors.
                _logger?.LogError(ex, "Error updating license info");
                LicenceOwner = "Nicht lizenziert";
                LicenseExpiryText = "";
                ShowWebsiteLink = false;
            }
        }

        /// <summary>
        /// Derives the expiry text and link visibility from the stored licence key. A null or empty
        /// key shows the link and no text, and a key that LicenceKeyReader cannot read is handled
        /// the same way by the catch below.
        /// </summary>
        private void UpdateLicenseExpiryInfo()
        {
            try
            {
                string? licenseKey = _configurationService?.Configuration?.LicenceKey;

                if (string.IsNullOrEmpty(licenseKey))
                {
                    LicenseExpiryText = "";
                    ShowWebsiteLink = true; // Website-Link anzeigen für Kaufmöglichkeiten
                    return;
                }

                // 🎯 Prüfe auf "never" (bzw. endlose Dauer)
                var licenceInfo = LicenceKeyReader.ReadKey(licenseKey);
                // ValidUntil is compared against the local DateTime.Now, not UTC.
                DateTime validUntil = licenceInfo.ValidUntil;

                // Prüfe auf "Lizenz nie ablaufend" (bzw. endless license)
                bool isNeverExpiring = (validUntil - DateTime.Now).TotalDays > 365 * 50; // 50 Jahre als "nie"

                // The threshold is 365 * 50 = 18,250 days from now. A licence valid for two more
                // years gives about 730 days and lands in the dated branch. An already expired
                // licence gives negative days and still shows "Gültig bis" with its past date.
                if (isNeverExpiring)
                {
                    LicenseExpiryText = "Läuft nie ab";
                    ShowWebsiteLink = false; // Kein Website-Link bei "Lizenz läuft nie ab"
                }
                else
                {
                    // Zeitlich begrenzte Lizenz
                    LicenseExpiryText = $"Gültig bis: {validUntil:dd.MM.yyyy}";
                    // Every time-limited licence, including one that has already expired, keeps
                    // the website link visible.
                    ShowWebsiteLink = true; // Website-Link anzeigen für Upgrades
                }
            }
            catch (Exception ex)
            {
                // Logged only as a warning. The fallback matches the no-key case: empty text, link
                // shown.
                _logger?.LogWarning(ex, "Error updating license expiry info");
                LicenseExpiryText = "";
                ShowWebsiteLink = true; // Im Fehlerfall Website-Link anzeigen
            }
        }

        // ✅ Methode um Lizenzinformationen zu aktualisieren - manuell aufrufbar
        public void RefreshLicenseInfo()
        {
            // RefreshLicenseInfo is the public entry point for other code after the configuration
            // changes. It runs UpdateLicenseInfo synchronously and then forces change
            // notifications the same way the licence commands do.
            try
            {
                _logger?.LogInformation("Lizenzinformationen werden aktualisiert (extern angefordert)");

                // Informationen aus Konfiguration holen - KOMPLETT SYNCHRON!
                UpdateLicenseInfo();

                // Property-Changed-Events manuell feuern, falls nötig
                OnPropertyChanged(nameof(LicenceOwner));
                OnPropertyChanged(nameof(LicenseExpiryText));
                // Raised even when nothing changed, for the same reason as in EnterLicenseKey: the
                // generated setters stay silent when a value is equal.
                OnPropertyChanged(nameof(ShowWebsiteLink));
            }
            catch (Exception ex)
            {
                // A failure is only logged; the properties keep whatever values UpdateLicenseInfo
                // left.
                _logger?.LogError(ex, "Fehler beim Aktualisieren der Lizenzinformationen");
            }
        }

        // 🌐 Commands für Website-Zugriff
        [RelayCommand]
        private void NavigateToUrl(string url)
        {
            // UseShellExecute = true hands the URL string to the operating shell, which opens it
            // with the default handler. Without it, .NET would try to start the string as an
            // executable.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to open the URL is only logged; the user sees no message.
                _logger.LogError(ex, "Error opening URL: " + url);
            }
        }

        /// <summary>
        /// Follows the same flow as EnterLicenseKey and opens the same licence entry dialog. Only
        /// the log texts differ, and the error dialog texts are identical.
        /// </summary>
        [RelayCommand]
        private void PurchaseLicense()
        {
            try
            {
                _logger?.LogInformation("License purchase requested from About view");

                // Get the MainWindow for proper dialog parenting
                // ✅ Verwendung der sicheren Hilfsmethode zur Minimierung des Risikos eines Frühzugriffs
                var mainWindow = WindowHelper.GetSafeOwner() as MainWindow;
                // The same null check as in EnterLicenseKey: it fails when no main window exists
                // or the safe owner is another window type.
                if (mainWindow == null)
                {
                    _logger.LogError("MainWindow not found or not ready");
                    DialogService.ShowError("Hauptfenster konnte nicht gefunden werden.", "Fehler");
                    return;
                }

                // Show the general license entry dialog using existing LicenceTester logic
                var validatedLicence = LicenceTester.ShowLicenseEntryDialog(mainWindow, _configurationService);

                // Only a validated licence refreshes the page and the main window; cancelling the
                // purchase dialog just logs.
                if (validatedLicence != null)
                {
                    _logger?.LogInformation("License successfully entered and validated from purchase dialog");

                    // Show success dialog
                    LicenseActivationSuccessDialog.ShowSuccessDialog(validatedLicence, mainWindow);

                    // Update our display
                    UpdateLicenseInfo();
                    // Forced notifications so the bindings update even if the owner text or link
                    // visibility is unchanged.
                    OnPropertyChanged(nameof(LicenceOwner));
                    OnPropertyChanged(nameof(LicenseExpiryText));
                    OnPropertyChanged(nameof(ShowWebsiteLink));

                    // Refresh the MainWindow UI components
                    mainWindow?.RefreshLicenseStatus();
                }
                else
                {
                    _logger?.LogInformation("License purchase dialog was cancelled or failed");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during license purchase process");
                DialogService.ShowError(
                    $"Ein unerwarteter Fehler ist bei der Lizenzeingabe aufgetreten:\n{ex.Message}",
                    "Fehler bei Lizenzeingabe");
            }
        }

        /// <summary>
        /// The whole check runs inside the base class's ExecuteWithLoadingAsync with a status text.
        /// Its own try/catch turns every failure into a short warning toast instead of an
        /// exception.
        /// </summary>
        [RelayCommand]
        private async Task ShowMarketingNotifications()
        {
            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    _logger?.LogInformation("Benutzer hat Marketing-Notifications manuell angefordert");

                    // Marketing-Notification direkt abrufen
                    var marketingNotification = await _notificationChecker.GetCurrentNotificationAsync();

                    // A null result from the checker means there is nothing current to show, which
                    // leads to the info toast instead of the dialog.
                    if (marketingNotification != null)
                    {
                        _logger?.LogInformation("Marketing notification found: {Title}", marketingNotification.Title);

                        // Marketing-Dialog anzeigen
                        MarketingNotificationDialog.ShowMarketingDialog(
                            marketingNotification,
                            _notificationChecker,
                            WindowHelper.GetSafeOwner()
                        );

                        _logger?.LogInformation("Marketing notification dialog shown on user request");
                    }
                    else
                    {
                        // Keine aktuellen Marketing-Notifications
                        _notificationService.ShowInfo(
                            "Keine Neuheiten",
                            "Aktuell sind keine neuen Marketing-Benachrichtigungen verfügbar.",
                            durationMs: 4000
                        );
                    }

                    // Logged after either outcome, but not after an exception, which jumps to the
                    // catch.
                    _logger?.LogInformation("Marketing notifications check completed (manual request)");
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error during manual marketing notification check");
                    _notificationService.ShowWarning(
                        "Fehler",
                        "Beim Abrufen der Neuheiten ist ein Fehler aufgetreten.",
                        durationMs: 4000
                    );
                }
            }, "Prüfe auf aktuelle Neuheiten...");
        }

        /// <summary>
        /// Opens the PDF manual window modelessly with Show, owned by the safe owner, so the rest
        /// of the application stays usable while it is open.
        /// </summary>
        [RelayCommand]
        private void ShowManual()
        {
            try
            {
                _logger?.LogInformation("Benutzer hat das PDF-Handbuch angefordert");

                // PDF-Dialog anzeigen
                var pdfDialog = new PDFWindow(WindowHelper.GetSafeOwner());
                pdfDialog.Show();

                _logger?.LogInformation("PDF-Handbuch-Dialog geöffnet");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Öffnen des PDF-Handbuchs");
                // A failure to create or show the window becomes a warning toast and is not
                // rethrown.
                _notificationService.ShowWarning("Fehler","Das Handbuch konnte nicht geöffnet werden. Bitte versuchen Sie es später erneut.",4000);
            }
        }

        /// <summary>
        /// The options dialog is shown modally before the ExecuteWithLoadingAsync wrapper starts.
        /// Only a confirmed dialog leads to building the package, with the two chosen flags passed
        /// on.
        /// </summary>
        [RelayCommand]
        private async Task CreateDiagnosticPackage()
        {
            try
            {
                _logger?.LogInformation("Diagnose-Paket wird erstellt");

                // Zeige Optionen-Dialog
                var optionsDialog = new DiagnosticOptionsDialog
                {
                    Owner = WindowHelper.GetSafeOwner()
                };

                // ShowDialog returns a nullable bool. Both false and null count as cancel in the
                // check below.
                var result = optionsDialog.ShowDialog();

                if (result != true)
                {
                    _logger?.LogInformation("Benutzer hat Diagnose-Paket-Erstellung im Options-Dialog abgebrochen");
                    return;
                }

                // The flags are read after the dialog has closed and are captured by the lambda
                // below.
                bool includeDatabase = optionsDialog.IncludeDatabase;
                bool sendToSupport = optionsDialog.SendToSupport;

                _logger?.LogInformation(
                    "Diagnose-Paket wird erstellt. Datenbank einschließen: {IncludeDatabase}, An Support senden: {SendToSupport}",
                    includeDatabase, sendToSupport);

                // Erstelle das Diagnose-Paket mit dem LoadingService
                await ExecuteWithLoadingAsync(async () =>
                {
                    // CreateDiagnosticPackageInternal logs and rethrows its own failures. Its
                    // user-facing success and upload messages are shown from inside it.
                    await CreateDiagnosticPackageInternal(includeDatabase, sendToSupport);
                }, "Erstelle Diagnose-Paket...");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Erstellen des Diagnose-Pakets");
                // Uses a plain MessageBox here instead of DialogService.
                MessageBox.Show(
                    $"Beim Erstellen des Diagnose-Pakets ist ein Fehler aufgetreten:\n\n{ex.Message}",
                    "Fehler beim Erstellen des Diagnose-Pakets",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Collects the logs, prepares a unique temporary directory and the target zip path, fills
        /// the directory, zips it, then either uploads or reports the saved file. The finally block
        /// removes the temporary directory in every case, and removes the zip in upload mode.
        /// </summary>
        private async Task CreateDiagnosticPackageInternal(bool includeDatabase, bool sendToSupport)
        {
            try
            {
                // Ermittle den Log-Ordner aus der LoggingService-Konfiguration
                var logDirectory = LoggingService.GetLogDirectory();

                // A null, empty or missing log directory ends the operation with an info dialog,
                // before any temporary files are created.
                if (string.IsNullOrEmpty(logDirectory) || !Directory.Exists(logDirectory))
                {
                    DialogService.ShowInfo(
                        "Das Logs-Verzeichnis wurde nicht gefunden. Es sind möglicherweise noch keine Logs vorhanden.",
                        "Keine Logs verfügbar",
                        "OK",
                        EFontAwesomeIcon.Solid_FileLines);
                    return;
                }

                // Finde alle Log-Dateien mit gtp_ Präfix
                var logFiles = Directory.GetFiles(logDirectory, "gtp_*.log", SearchOption.TopDirectoryOnly)
                    .ToList();

                // Only files named gtp_*.log directly in the log directory count. Subfolders are
                // not searched, so logs elsewhere lead to this "no logs" message.
                if (!logFiles.Any())
                {
                    DialogService.ShowInfo(
                        "Keine Log-Dateien gefunden. Es sind möglicherweise noch keine Logs vorhanden.",
                        "Keine Logs verfügbar",
                        "OK",
                        EFontAwesomeIcon.Solid_FileLines);
                    return;
                }

                // Both variables are assigned in each branch below before the try block uses them.
                string targetZipPath;
                string tempDir;

                // In upload mode the zip goes into the root of the temp folder, outside tempDir,
                // because tempDir is the directory being zipped. Its name is stamped to the
                // minute, so two packages made in the same minute share one path.
                if (sendToSupport)
                {
                    // Erstelle temporäre ZIP-Datei für Upload
                    tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    Directory.CreateDirectory(tempDir);

                    targetZipPath = Path.Combine(Path.GetTempPath(),
                        $"Ganztagsplaner-Diagnose-{DateTime.Now:yyyy-MM-dd-HHmm}.zip");
                }
                else
                {
                    // Zeige Speichern-Dialog für lokale Speicherung
                    var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "Diagnose-Paket speichern",
                        Filter = "ZIP-Dateien (*.zip)|*.zip|Alle Dateien (*.*)|*.*",
                        FileName = $"Ganztagsplaner-Diagnose-{DateTime.Now:yyyy-MM-dd-HHmm}.zip",
                        DefaultExt = "zip"
                    };

                    // Cancelling the save dialog returns before the temporary directory is
                    // created, so there is nothing to clean up.
                    if (saveFileDialog.ShowDialog() != true)
                    {
                        _logger?.LogInformation("Benutzer hat Diagnose-Paket-Erstellung abgebrochen");
                        return;
                    }

                    // In local mode the zip is written straight to the path the user picked.
                    targetZipPath = saveFileDialog.FileName;

                    // Erstelle temporäres Verzeichnis für die ZIP-Erstellung
                    tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    Directory.CreateDirectory(tempDir);
                }

                // The finally block below runs whether the copies, zipping or upload succeed or
                // throw.
                try
                {
                    // Kopiere alle Log-Dateien in das temporäre Verzeichnis
                    await CopyLogFilesToTempDirectory(logFiles, tempDir);

                    // Optional: Kopiere Datenbank falls gewünscht
                    if (includeDatabase)
                    {
                        // CopyDatabaseToTempDirectory writes a note or error file instead of
                        // throwing for the expected failure cases, so a database problem does not
                        // block the log package.
                        await CopyDatabaseToTempDirectory(tempDir);
                    }

                    // Erstelle Info-Datei mit Systeminformationen
                    await CreateSystemInfoFile(tempDir, includeDatabase, sendToSupport);

                    // Erstelle ZIP-Datei
                    if (File.Exists(targetZipPath))
                    {
                        File.Delete(targetZipPath);
                    }

                    // Entries are stored relative to tempDir without a top-level folder, so the
                    // archive root holds the logs, database copy, notes and system-info.txt.
                    ZipFile.CreateFromDirectory(tempDir, targetZipPath);

                    _logger?.LogInformation("Diagnose-Paket erfolgreich erstellt: {FilePath}", targetZipPath);

                    // Wenn an Support gesendet werden soll, lade die Datei hoch
                    if (sendToSupport)
                    {
                        // Upload success and failure are both reported inside
                        // UploadDiagnosticPackage, which does not rethrow, so this method
                        // continues into the finally block either way.
                        await UploadDiagnosticPackage(targetZipPath, includeDatabase);
                    }
                    else
                    {
                        // Erfolgsmeldung anzeigen
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Dispatcher.Invoke shows the dialog on the UI thread, whichever
                            // thread the code resumed on after the awaits.
                            DialogService.ShowSuccess(
                                "Das Diagnose-Paket wurde erfolgreich gespeichert:\n\n" +
                                $"{Path.GetFileName(targetZipPath)}\n\n" +
                                "Sie können diese Datei an den Support senden.",
                                "Diagnose-Paket erstellt");
                        });
                    }
                }
                finally
                {
                    // Temporäres Verzeichnis aufräumen
                    try
                    {
                        // Deletes recursively. A failed cleanup is only logged so it cannot hide
                        // the result of the package creation.
                        if (Directory.Exists(tempDir))
                        {
                            Directory.Delete(tempDir, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Fehler beim Aufräumen des temporären Verzeichnisses: {TempDir}", tempDir);
                    }

                    // Lösche temporäre ZIP-Datei nach Upload
                    if (sendToSupport)
                    {
                        // Only the temporary upload zip is deleted. This happens even when the
                        // upload failed, and a locally saved package is kept.
                        try
                        {
                            if (File.Exists(targetZipPath))
                            {
                                File.Delete(targetZipPath);
                                _logger?.LogDebug("Temporäre ZIP-Datei gelöscht: {FilePath}", targetZipPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Fehler beim Löschen der temporären ZIP-Datei: {FilePath}", targetZipPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so CreateDiagnosticPackage shows the error box.
                _logger?.LogError(ex, "Fehler beim Erstellen des Diagnose-Pakets");
                throw;
            }
        }

        /// <summary>
        /// Copies each log file into tempDir under its own name. Each file ends as a normal copy, a
        /// recent.log copy of a locked file, a .note.txt file, or an .error.txt file, so one bad
        /// file never stops the rest.
        /// </summary>
        private async Task CopyLogFilesToTempDirectory(List<string> logFiles, string tempDir)
        {
            foreach (var logFile in logFiles)
            {
                // Only the file name is kept, so the flat tempDir layout matches the flat log
                // directory.
                var fileName = Path.GetFileName(logFile);
                var targetPath = Path.Combine(tempDir, fileName);

                // The IOException filter below matches the in-use message in German or English
                // text. Any other IOException, or a message in another language, falls through to
                // the general catch.
                try
                {
                    // Versuche normale Kopie
                    File.Copy(logFile, targetPath, overwrite: true);
                    _logger?.LogDebug("Log-Datei kopiert: {FileName}", fileName);
                }
                catch (IOException ioEx) when (ioEx.Message.Contains("wird von einem anderen Prozess verwendet") ||
                                              ioEx.Message.Contains("being used by another process"))
                {
                    // Every locked log file is copied to the single name recent.log, not its own
                    // name.
                    _logger?.LogInformation("Log-Datei ist gesperrt, erstelle Kopie als recent.log: {FileName}", fileName);

                    try
                    {
                        // Erstelle Kopie als recent.log für neueste Logs
                        var recentLogPath = Path.Combine(tempDir, "recent.log");

                        // Verwende FileStream mit FileShare.ReadWrite um gesperrte Datei zu lesen
                        await CopyLockedLogFile(logFile, recentLogPath);

                        _logger?.LogDebug("recent.log erfolgreich erstellt");
                    }
                    catch (Exception copyEx)
                    {
                        // When even the shared-read copy fails, a note named after the original
                        // file plus ".note.txt" records the file, the time and the error.
                        _logger?.LogWarning(copyEx, "Fehler beim Erstellen von recent.log für gesperrte Datei: {FileName}", fileName);

                        // Erstelle Fallback-Datei mit Hinweis
                        await File.WriteAllTextAsync(
                            Path.Combine(tempDir, fileName + ".note.txt"),
                            $"Diese Log-Datei konnte nicht kopiert werden, da sie von der Anwendung verwendet wird.\n" +
                            $"Datei: {fileName}\n" +
                            $"Zeitpunkt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                            $"Fehler: {copyEx.Message}");
                    }
                }
                catch (Exception ex)
                {
                    // Any other copy failure leaves a text file named after the original plus
                    // ".error.txt" with the error message.
                    _logger?.LogWarning(ex, "Fehler beim Kopieren der Log-Datei: {FileName}", fileName);

                    // Erstelle Fallback-Datei mit Fehlerinformation
                    await File.WriteAllTextAsync(
                        Path.Combine(tempDir, fileName + ".error.txt"),
                        $"Fehler beim Kopieren dieser Log-Datei.\n" +
                        $"Datei: {fileName}\n" +
                        $"Zeitpunkt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                        $"Fehler: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Opens the source with FileShare.ReadWrite, which lets the open succeed while another
        /// handle still writes to the log. It then copies in 8 KB chunks until ReadAsync returns 0.
        /// A 20,000-byte file is read as 8,192, 8,192 and 3,616 bytes, then 0 ends the loop.
        /// </summary>
        private async Task CopyLockedLogFile(string sourcePath, string targetPath)
        {
            // Öffne gesperrte Datei mit ReadWrite-Sharing
            using var sourceStream = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite); // Wichtig: ReadWrite erlaubt anderen Prozessen, die Datei weiter zu verwenden

            // FileMode.Create creates the target or truncates an existing file of the same name.
            using var targetStream = new FileStream(
                targetPath,
                FileMode.Create,
                FileAccess.Write);

            // Kopiere in Chunks für bessere Performance bei großen Dateien
            var buffer = new byte[8192]; // 8KB Buffer
            int bytesRead;

            // Only the bytesRead count of each chunk is written, so the shorter last chunk adds no
            // stale bytes left in the buffer.
            while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await targetStream.WriteAsync(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Puts a copy of the configured database into tempDir. A missing path, a missing file or a
        /// failed backup each produce a database.note.txt or database.error.txt file instead.
        /// </summary>
        private async Task CopyDatabaseToTempDirectory(string tempDir)
        {
            try
            {
                // Ermittle den Datenbank-Pfad aus der Konfiguration
                var databasePath = _configurationService?.Configuration?.DatabasePathNormalized;

                // DatabasePathNormalized is null or empty, or the configuration is missing, so
                // only a note file is added.
                if (string.IsNullOrEmpty(databasePath))
                {
                    _logger?.LogWarning("Datenbankpfad ist nicht konfiguriert");
                    await File.WriteAllTextAsync(Path.Combine(tempDir, "database.note.txt"),
                        $"Datenbank konnte nicht kopiert werden.\n" +
                        $"Grund: Datenbankpfad ist nicht konfiguriert.\n" +
                        $"Zeitpunkt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    return;
                }

                // The configured path exists as a setting but the file is gone; the note includes
                // the path.
                if (!File.Exists(databasePath))
                {
                    _logger?.LogWarning("Datenbank-Datei existiert nicht: {DatabasePath}", databasePath);
                    await File.WriteAllTextAsync(Path.Combine(tempDir, "database.note.txt"),
                        $"Datenbank konnte nicht kopiert werden.\n" +
                        $"Grund: Datei existiert nicht.\n" +
                        $"Pfad: {databasePath}\n" +
                        $"Zeitpunkt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    return;
                }

                // The backup keeps the database's own file name inside the package.
                var fileName = Path.GetFileName(databasePath);
                var targetPath = Path.Combine(tempDir, fileName);

                try
                {
                    // SQLite backup instead of a file copy: the copy also holds the changes still in
                    // the WAL journal (-wal file) of the open database.
                    using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString()))
                    using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = targetPath, Pooling = false }.ToString()))
                    {
                        // Pooling = false on both connections means disposing them really closes
                        // the files. This matters before tempDir is zipped and deleted, and
                        // opening the target creates its file.
                        source.Open();
                        target.Open();
                        // BackupDatabase copies the source's database pages into the new target
                        // file through SQLite's backup API.
                        source.BackupDatabase(target);
                    }

                    // The logged size is that of the written backup in tempDir, not of the live
                    // database.
                    _logger?.LogInformation("Datenbank erfolgreich kopiert: {FileName}, Größe: {Size} Bytes",
                        fileName, new FileInfo(targetPath).Length);
                }
                catch (Exception ex)
                {
                    // Errors while opening or backing up are recorded in database.error.txt with
                    // the file name and path.
                    _logger?.LogWarning(ex, "Fehler beim Kopieren der Datenbank-Datei: {DatabasePath}", databasePath);

                    // Erstelle Fallback-Datei mit Fehlerinformation
                    await File.WriteAllTextAsync(Path.Combine(tempDir, "database.error.txt"),
                        $"Fehler beim Kopieren der Datenbank-Datei.\n" +
                        $"Datei: {fileName}\n" +
                        $"Pfad: {databasePath}\n" +
                        $"Zeitpunkt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                        $"Fehler: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures before the backup step. It writes a shorter
                // error file; if that write itself fails, the exception leaves this method.
                _logger?.LogError(ex, "Fehler beim Kopieren der Datenbank");
                await File.WriteAllTextAsync(Path.Combine(tempDir, "database.error.txt"),
                    $"Fehler beim Kopieren der Datenbank.\n" +
                    $"Zeitpunkt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                    $"Fehler: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes system-info.txt with the time, version, platform, machine, user, licence owner
        /// and database details. Any failure is logged and swallowed, so the package is still built
        /// without this file.
        /// </summary>
        private async Task CreateSystemInfoFile(string tempDir, bool includeDatabase, bool sendToSupport)
        {
            try
            {
                var infoPath = Path.Combine(tempDir, "system-info.txt");
                // The ?? fallback means databasePath is never null here. An unavailable path
                // becomes a literal text that File.Exists normally reports as missing.
                var databasePath = _configurationService?.Configuration?.DatabasePathNormalized ?? "Nicht verfügbar";
                var databaseStatus = "Nicht enthalten";

                // The status comes from the live database file, not from whether the copy step
                // succeeded. It can say "Enthalten" even if CopyDatabaseToTempDirectory wrote an
                // error file.
                if (includeDatabase && !string.IsNullOrEmpty(databasePath) && File.Exists(databasePath))
                {
                    try
                    {
                        var dbFileInfo = new FileInfo(databasePath);
                        // Bytes are divided by 1,048,576: a 5,242,880-byte database gives 5.00 MB
                        // with the F2 format.
                        var sizeInMB = dbFileInfo.Length / (1024.0 * 1024.0);
                        databaseStatus = $"Enthalten ({sizeInMB:F2} MB)";
                    }
                    catch
                    {
                        // The size lookup can fail on its own; the database is then still listed
                        // as included, just without a size.
                        databaseStatus = "Enthalten (Größe unbekannt)";
                    }
                }

                // AppVersion is the value read in the constructor. The licence owner is read fresh
                // from the configuration, not from the LicenceOwner property.
                var infoContent = $"Ganztagsplaner Diagnose-Informationen\n" +
                                $"====================================\n\n" +
                                $"Erstellt am: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                                $"Anwendungsversion: {AppVersion}\n" +
                                $"Betriebssystem: {Environment.OSVersion}\n" +
                                $".NET Version: {Environment.Version}\n" +
                                $"Maschinename: {Environment.MachineName}\n" +
                                $"Benutzername: {Environment.UserName}\n" +
                                $"Arbeitsverzeichnis: {Environment.CurrentDirectory}\n" +
                                $"Lizenzinhaber: {_configurationService?.Configuration?.LicenceOwner ?? "Nicht lizenziert"}\n" +
                                $"Datenbankpfad: {databasePath}\n" +
                                $"Datenbank im Paket: {databaseStatus}\n" +
                                $"Versandmethode: {(sendToSupport ? "Direkt an Support" : "Lokal gespeichert")}\n";

                await File.WriteAllTextAsync(infoPath, infoContent);
                _logger?.LogDebug("System-Info-Datei erstellt");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Fehler beim Erstellen der System-Info-Datei");
            }
        }

        /// <summary>
        /// Uploads the finished zip through a new DiagnosticUploadService with version, owner,
        /// machine name and the database flag. Progress is only logged. Success, a reported failure
        /// and an exception each get their own dialog, and nothing is rethrown.
        /// </summary>
        private async Task UploadDiagnosticPackage(string zipFilePath, bool includesDatabase)
        {
            try
            {
                _logger?.LogInformation("Starte Upload des Diagnose-Pakets: {FilePath}", zipFilePath);

                var uploadService = new DiagnosticUploadService();
                var metadata = new DiagnosticUploadService.DiagnosticMetadata
                {
                    Version = AppVersion,
                    LicenseOwner = _configurationService?.Configuration?.LicenceOwner,
                    MachineName = Environment.MachineName,
                    IncludesDatabase = includesDatabase
                };

                // The progress callback only writes debug log lines formatted as percentages; no
                // progress is shown to the user.
                var result = await uploadService.UploadDiagnosticPackage(
                    zipFilePath,
                    metadata,
                    progress => _logger?.LogDebug("Upload progress: {Progress:P0}", progress)
                );

                // A failed result carries an ErrorMessage that is shown to the user, with a hint
                // to save the package locally instead.
                if (result.Success)
                {
                    _logger?.LogInformation("Diagnose-Paket erfolgreich hochgeladen: {Filename}", result.Filename);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DialogService.ShowSuccess(
                            $"Das Diagnose-Paket wurde erfolgreich an den Ganztagsplaner-Support übermittelt!\n\n" +
                            $"Unser Support-Team wird sich die Daten ansehen und sich bei Ihnen melden.\n\n" +
                            $"Vielen Dank!",
                            "Erfolgreich an Support gesendet");
                    });
                }
                else
                {
                    // A reported failure is logged as a warning. The temporary zip is still
                    // deleted afterwards by the caller's finally block.
                    _logger?.LogWarning("Diagnose-Upload fehlgeschlagen: {Error}", result.ErrorMessage);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DialogService.ShowInfo(
                            $"Das Diagnose-Paket konnte nicht an den Support gesendet werden:\n\n" +
                            $"{result.ErrorMessage}\n\n" +
                            $"Bitte erstellen Sie das Diagnose-Paket erneut und wählen Sie die Option 'Lokal speichern'.",
                            "Upload fehlgeschlagen",
                            "OK",
                            EFontAwesomeIcon.Solid_FileLines);
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the upload service are caught here, so the caller's success path
                // never sees them.
                _logger?.LogError(ex, "Unerwarteter Fehler beim Upload des Diagnose-Pakets");

                Application.Current.Dispatcher.Invoke(() =>
                {
                    DialogService.ShowError(
                        $"Ein unerwarteter Fehler ist beim Upload aufgetreten:\n\n{ex.Message}",
                        "Fehler beim Upload");
                });
            }
        }
    }
}
