/*
 * Shows pupils with their online registration codes in a grid and, after confirmation, emails each
 * pupil who has a usable address a one-page PDF letter with the code, a link and an optional QR
 * image. The constructor settles every row's code before anything is shown, and InitializeDialog
 * then fills the grid and the header text. SendButton_Click confirms and locks the send button,
 * then awaits PerformEmailSending, which works through the rows one at a time and updates each
 * row's status and the shared success and error counters. ShowSummary and both close handlers read
 * those counters, so the dialog result is true only when at least one mail succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using GTP.Entities;
using GTP.Extensions;
using GTP.Models;
using GTP.Printer;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Config;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.Dialogs
{
    public partial class SendOnlineCodesEmailDialog : Window
    {
        /// <summary>
        /// Rows bound to the grid; their status properties change while sending, so the grid shows
        /// progress for each pupil.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<OnlineCodeRecipient> _recipients;
        private readonly IEmailService _emailService;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly Configuration _configuration;
        /// <summary>
        /// In this class the test-mode fields only shape the warning, confirmation and summary
        /// texts; they are not passed to the email service call.
        /// </summary>
        private readonly bool _isTestMode;
        private readonly string? _testModeEmail;
        
        /// <summary>
        /// Filled by PerformEmailSending and never reset; the send button stays disabled after the
        /// first run, so the counters always describe a single pass.
        /// </summary>
        private int _successCount = 0;
        private int _errorCount = 0;

        /// <summary>
        /// A null service, logger or configuration throws before the dialog is built; a null
        /// recipients collection fails in the first LINQ call.
        /// </summary>
        public SendOnlineCodesEmailDialog(System.Collections.ObjectModel.ObservableCollection<EmailRecipient> recipients,
                                         IEmailService emailService,
                                         Microsoft.Extensions.Logging.ILogger logger,
                                         Configuration configuration,
                                         bool isTestMode,
                                         string? testModeEmail)
        {
            // Must run first, because the named XAML elements used by InitializeDialog exist only
            // after it.
            InitializeComponent();
            this.ApplyThemeTitleBar();
            _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _isTestMode = isTestMode;
            _testModeEmail = testModeEmail;

            // Generate Online codes for all recipients
            // WICHTIG: Existierende Codes NUR verwenden wenn vorhanden, ansonsten neu generieren
            var usedCodes = new HashSet<string>(
                recipients.Where(r => r.Student != null && !string.IsNullOrWhiteSpace(r.Student.OnlineRegistrationCode))
                    .Select(r => StudentCodeGenerator.NormalizeCode(r.Student.OnlineRegistrationCode!)),
                StringComparer.OrdinalIgnoreCase);

            // The predicate's set starts with every stored code, normalized and compared
            // case-insensitively, and grows as each row in grid order receives its code, so later
            // rows are checked against all earlier choices as well.
            _recipients = new System.Collections.ObjectModel.ObservableCollection<OnlineCodeRecipient>(
                recipients.Select(r =>
                {
                    var unique = StudentCodeGenerator.EnsureUniqueCode(r.Student!, c => usedCodes.Contains(c));
                    // Registering the returned code here is what lets the following rows'
                    // predicate reject it.
                    usedCodes.Add(unique);

                    return new OnlineCodeRecipient
                    {
                        Student = r.Student,
                        OnlineCode = unique
                    };
                }));

            // Needs _recipients, so it must come after the collection is built.
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            // Status initial setzen
            foreach (var recipient in _recipients)
            {
                // Each row's initial status is set before the grid binds, so the status column is
                // filled from the first render.
                recipient.SetInitialStatus();
            }

            // Empfänger-Grid laden
            RecipientsGrid.ItemsSource = _recipients;

            // Zusammenfassung anzeigen
            UpdateSummary();

            // Test-Modus anzeigen
            if (_isTestMode)
            {
                // The border, collapsed in the XAML, becomes visible only in test mode, and its
                // text shows the configured test address.
                TestModeWarning.Visibility = Visibility.Visible;
                TestModeDescription.Text = $"Alle E-Mails werden nur an {_testModeEmail} gesendet!\n" +
                                          "Die echten Empfänger erhalten KEINE E-Mails.";
            }
        }

        private void UpdateSummary()
        {
            var total = _recipients.Count;
            // Counted once when the dialog opens. For example, 10 rows with 2 failing
            // HasValidEmail give "10 Online-Codes zum Versand bereit (2 ohne gültige
            // E-Mail-Adresse)"; the total includes the invalid rows.
            var validEmails = _recipients.Count(r => r.HasValidEmail);
            var invalidEmails = total - validEmails;

            var summaryText = $"{total} Online-Codes zum Versand bereit";
            if (invalidEmails > 0)
            {
                summaryText += $" ({invalidEmails} ohne gültige E-Mail-Adresse)";
            }

            if (_isTestMode)
            {
                summaryText += " - TEST-MODUS AKTIV";
            }

            SummaryTextBlock.Text = summaryText;
        }

        /// <summary>
        /// Event handler, so async void; the code after the await runs only once every row has been
        /// handled.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            var validRecipients = _recipients.Count(r => r.HasValidEmail);
            // With no valid address the handler stops before the confirmation and leaves the
            // dialog unchanged.
            if (validRecipients == 0)
            {
                DialogService.ShowInfo( "Es sind keine gültigen E-Mail-Adressen vorhanden.", "Keine Empfänger");
                return;
            }

            // Sicherheitsabfrage
            var confirmMessage = $"Möchten Sie jetzt {validRecipients} Online-Anmeldecode(s) per E-Mail versenden?";
            if (_isTestMode)
            {
                confirmMessage += $"\n\nTEST-MODUS: Alle E-Mails werden an {_testModeEmail} gesendet.\n" +
                                 "Die echten Empfänger erhalten keine E-Mails.";
            }

            // Declining returns without touching any row or button.
            if (!DialogService.ConfirmAction(confirmMessage, this, "Online-Codes versenden", ConfirmKind.Primary, "Senden", "Abbrechen"))
            {
                return;
            }

            // UI für Versand vorbereiten
            SendButton.IsEnabled = false;
            // The send button stays disabled for the rest of the dialog's life, so sending runs at
            // most once, and cancel is relabelled as close.
            CloseButton.Content = "Schließen";
            SendProgressBar.Visibility = Visibility.Visible;

            await PerformEmailSending();

            // Also runs if PerformEmailSending returned early; when the QR service is missing no
            // row is processed and the summary reads "0 von 0".
            ShowSummary();

            // Button-Standard wechseln
            SendButton.IsDefault = false;
            // Moves the Enter key to the close button, since the send button is now disabled.
            CloseButton.IsDefault = true;
        }

        private async Task PerformEmailSending()
        {
            // Same filter as the click handler, so totalCount equals the number the user confirmed
            // and is at least 1.
            var validRecipients = _recipients.Where(r => r.HasValidEmail).ToList();
            var totalCount = validRecipients.Count;
            var currentCount = 0;

            // Base-URL für QR-Code-Generierung ermitteln
            var onlineBaseUrl = _configuration.OnlineParentAppUrl ?? "https://parent-portal.example/online";
            // Ensures exactly one slash before the relative path, so "…/online" becomes
            // "…/online/angebote?code=…" rather than "…/onlineangebote?code=…".
            if (!onlineBaseUrl.EndsWith("/"))
                onlineBaseUrl += "/";
            
            // Falls back to a fixed owner name when none is configured; the value goes only to the
            // letter printer.
            var licenceOwner = _configuration.LicenceOwner ?? "GTP";

            // QRCodeService vom DI-Container holen
            var app = Application.Current as App;
            // Both come from the application's container; a missing printer logger is passed on as
            // null, but a missing QR service aborts the whole run.
            var qrCodeService = app?.ServiceProvider?.GetService<QRCodeService>();
            var printerLogger = app?.ServiceProvider?.GetService<Microsoft.Extensions.Logging.ILogger<OnlineRegistrationLetterPrinter>>();

            if (qrCodeService == null)
            {
                // Shown before any row changes, so every row keeps its initial status.
                DialogService.ShowError( "QRCodeService ist nicht verfügbar.", "Fehler");
                return;
            }

            // Rows are handled strictly in sequence, and each send is awaited before the next row
            // starts.
            foreach (var recipient in validRecipients)
            {
                // Status auf "Verarbeite" setzen
                recipient.IsWaiting = false;
                recipient.IsProcessing = true;
                recipient.StatusText = "PDF wird erstellt...";
                recipient.StatusColor = "#1976D2";
                // Keeps the row being worked on visible in long lists.
                RecipientsGrid.ScrollIntoView(recipient);

                // Every failure for this row, including an unsuccessful send result, ends in the
                // catch below, so the row is counted as an error and the loop moves on.
                try
                {
                    // Sicherstellen, dass der Schüler einen Code hat
                    // WICHTIG: Existierende Codes beibehalten, NIE automatisch neu generieren
                    if (string.IsNullOrWhiteSpace(recipient.OnlineCode))
                    {
                        // Fallback: Wenn kein Code in recipient, aber im Student vorhanden
                        if (!string.IsNullOrWhiteSpace(recipient.Student!.OnlineRegistrationCode))
                        {
                            // Reached only if the constructor left the row's code empty. A stored
                            // code is reused after normalizing; otherwise a new code is checked
                            // case-insensitively against every other row's code, leaving out this
                            // row.
                            recipient.OnlineCode = StudentCodeGenerator.NormalizeCode(recipient.Student.OnlineRegistrationCode);
                        }
                        else
                        {
                            // Nur als letzter Ausweg: Code generieren (sollte nicht vorkommen, da im Konstruktor bereits gesetzt)
                            recipient.OnlineCode = StudentCodeGenerator.EnsureUniqueCode(recipient.Student,
                                c => _recipients.Any(x => x != recipient && string.Equals(x.OnlineCode, c, StringComparison.OrdinalIgnoreCase)));
                        }
                    }

                    // Angebots-URL zum Code generieren
                    var offersUrl = $"{onlineBaseUrl}angebote?code={recipient.OnlineCode}";

                    // QR-Code als Base64 generieren
                    recipient.StatusText = "QR-Code wird generiert...";
                    // Stays null if generation throws; the null is passed to the send call, and
                    // the letter is still built and sent.
                    string? qrCodeBase64 = null;
                    
                    try
                    {
                        qrCodeBase64 = qrCodeService.GenerateQRCodeBase64(offersUrl, 10);
                        _logger.LogDebug("QR-Code für {Student} als Base64 generiert", $"{recipient.FirstName} {recipient.LastName}");
                    }
                    catch (Exception qrEx)
                    {
                        // Logged as a warning, and neither counter changes, because the row still
                        // goes on to be sent.
                        _logger.LogWarning(qrEx, "QR-Code-Generierung für {Student} fehlgeschlagen, fahre ohne QR-Code fort", $"{recipient.FirstName} {recipient.LastName}");
                        // QR-Code ist optional - fahre ohne fort
                    }

                    // Einzel-PDF für diesen Schüler erstellen
                    recipient.StatusText = "PDF wird generiert...";

                    // OnlineAnmeldung PDF-Generierung
                    var singleStudentList = new List<Student> { recipient.Student! };
                    
                    // Dokument erstellen über OnlineRegistrationLetterPrinter
                    var printer = new OnlineRegistrationLetterPrinter(
                        _configuration,
                        singleStudentList,
                        licenceOwner,
                        qrCodeService,
                        printerLogger);
                        
                    // The printer gets a one-element list, so each PDF holds only this pupil's
                    // letter.
                    var document = printer.Print(GTPOrientation.PORTRAIT);
                    
                    // PDF rendern
                    var renderer = new MigraDoc.Rendering.PdfDocumentRenderer(unicode: true)
                    {
                        Document = document
                    };
                    // Lays the MigraDoc document out into the PdfDocument that is saved next;
                    // unicode: true asks for Unicode font encoding, which names with umlauts need.
                    renderer.RenderDocument();
                    
                    // PDF als Byte-Array speichern
                    byte[] pdfBytes;
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        // false leaves the memory stream open; the bytes are copied out before the
                        // using block disposes it.
                        renderer.PdfDocument.Save(memoryStream, false);
                        pdfBytes = memoryStream.ToArray();
                    }

                    // PDF-Dateiname
                    var pdfFileName = $"Online-Anmeldung_{recipient.FirstName}_{recipient.LastName}.pdf";

                    // Status auf "Sende E-Mail" setzen
                    recipient.StatusText = "E-Mail wird gesendet...";

                    // Online-Anmeldung mit PDF-Anhang senden
                    var result = await _emailService.SendOnlineRegistrationAsync(
                        recipient.Student!,
                        recipient.OnlineCode!,
                        offersUrl,
                        pdfBytes,
                        pdfFileName,
                        qrCodeBase64,
                        onlineBaseUrl
                    );

                    // Only the success path updates the row and the counter here; a failed result
                    // becomes an exception, so its ErrorMessage ends up in the row's status text.
                    if (result.Success)
                    {
                        recipient.IsProcessing = false;
                        recipient.IsSuccess = true;
                        recipient.StatusText = "Erfolgreich versendet";
                        recipient.StatusColor = "#4CAF50";
                        _successCount++;

                        _logger.LogInformation("Online-Code E-Mail mit PDF erfolgreich versendet an {Name} ({Email})",
                            $"{recipient.FirstName} {recipient.LastName}", recipient.Email);
                    }
                    else
                    {
                        throw new Exception(result.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fehler beim Online-Code E-Mail-Versand an {Name} ({Email})",
                        $"{recipient.FirstName} {recipient.LastName}", recipient.Email);

                    recipient.IsProcessing = false;
                    recipient.IsError = true;
                    // The exception message goes straight into the grid, so the user sees the
                    // service's own error text.
                    recipient.StatusText = $"Fehler: {ex.Message}";
                    recipient.StatusColor = "#F44336";
                    // For example, 8 successes and 2 failures leave the counters at 8 and 2, which
                    // ShowSummary reports as "8 von 10".
                    _errorCount++;
                }

                // Fortschritt aktualisieren
                currentCount++;
                // Counted after both success and failure, so the bar reaches 100 after the last
                // row whatever the outcome; the short pause that follows also runs after the last
                // row.
                UpdateProgress(currentCount, totalCount);

                // Kurze Pause zwischen E-Mails
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// The cast comes before the division: row 3 of 12 gives 3.0/12*100 = 25, whereas integer
        /// division would give 0 for every row but the last. total is never 0, because this is only
        /// called inside the loop.
        /// </summary>
        private void UpdateProgress(int current, int total)
        {
            // Sicherer Update über Dispatcher mit Lambda-Expression
            var percentage = (double)current / total * 100;
            // Queues the assignment on the dispatcher; each lambda captures its own call's
            // percentage, so queued updates apply in order.
            Dispatcher.BeginInvoke(new Func<double>(() => SendProgressBar.Value = percentage));
        }

        private void ShowSummary()
        {
            // Hides the bar however far it got.
            SendProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;

            // Counts only processed rows, so rows without a valid address are left out of the
            // total.
            var totalSent = _successCount + _errorCount;
            var summaryText = $"{_successCount} von {totalSent} Online-Code(s) erfolgreich per E-Mail versendet";

            if (_errorCount > 0)
            {
                // On any failure the panel switches to the same brush values the XAML uses for the
                // test-mode warning.
                summaryText += $" ({_errorCount} Fehler)";
                // Warning-Styling für Fehlerfall mit orange Hintergrund
                SummaryPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3E0")!);
                SummaryPanel.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800")!);
            }

            if (_isTestMode)
            {
                summaryText += " (im Test-Modus)";
            }

            SummaryText.Text = summaryText;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // True only if at least one mail succeeded; closing before sending gives false.
            DialogResult = _successCount > 0;
            Close();
        }

        private void EditLetterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Prefers the owner and falls back to the application's main window; if neither is
                // a MainWindow, the dialog still closes and navigation is skipped.
                var mainWindow = Owner as Gui.MainWindow ?? Application.Current.MainWindow as Gui.MainWindow;
                DialogResult = _successCount > 0;
                Close();
                // Runs after Close, using the reference captured before closing.
                mainWindow?.NavigateToVorlagen();
            }
            catch (Exception ex)
            {
                // Any exception from closing or navigating is logged and not rethrown.
                _logger.LogError(ex, "Fehler beim Öffnen des Vorlagen-Reiters aus dem Online-Codes-Versand");
            }
        }
    }
}
