/*
 * Emails each student's online registration code together with a PDF letter for that student alone
 * and an optional QR code for the registration URL. The constructor wraps each incoming recipient
 * in an OnlineCodeRecipient that carries the student's stored code, or a newly generated one, and
 * binds these wrappers to the grid. When sending starts, the base URL and licence owner are read
 * from the configuration, and the QR service and the printer's logger are taken from the
 * application's service provider. Recipients with a valid address are then processed in order,
 * with their row status updated and each success or failure counted for the summary and the dialog
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using GTP.Config;
using GTP.Extensions;
using GTP.Models;
using GTP.Printer;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MigraDoc.Rendering;
using Telerik.Windows.Controls;

namespace GTP.Dialogs
{
    /// <summary>
    /// Dialog für den Versand von Online-Anmeldecodes per E-Mail mit QR-Code.
    /// </summary>
    public partial class SendOnlineCodesEmailDialog : Window
    {
        /// <summary>
        /// Holds wrapper objects built in the constructor, not the caller's collection. Status
        /// changes therefore land on these wrappers, while each wrapper still refers to the same
        /// Student.
        /// </summary>
        private readonly ObservableCollection<OnlineCodeRecipient> _recipients;
        private readonly IEmailService _emailService;
        private readonly ILogger _logger;
        private readonly Configuration _configuration;
        private readonly bool _isTestMode;
        private readonly string _testModeEmail;
        private int _successCount = 0;
        private int _errorCount = 0;

        public SendOnlineCodesEmailDialog(
            ObservableCollection<EmailRecipient> recipients,
            IEmailService emailService,
            ILogger logger,
            Configuration configuration,
            bool isTestMode,
            string testModeEmail)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _isTestMode = isTestMode;
            _testModeEmail = testModeEmail;

            // Konvertiere EmailRecipients zu OnlineCodeRecipients mit generierten Codes
            _recipients = new ObservableCollection<OnlineCodeRecipient>(
                recipients.Select(EmailRecipient => new OnlineCodeRecipient
                {
                    Student = EmailRecipient.Student,
                    OnlineCode = !string.IsNullOrWhiteSpace(EmailRecipient.Student.OnlineRegistrationCode)
                        ? EmailRecipient.Student.OnlineRegistrationCode
                        : StudentCodeGenerator.GenerateCode()
                })
            );

            // Runs after the wrappers exist, so the status reset and the grid binding apply to
            // them.
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            // Status bei allen Empfängern initialisieren
            foreach (var recipient in _recipients)
            {
                recipient.SetInitialStatus();
            }

            // Empfänger im Grid anzeigen
            RecipientsGrid.ItemsSource = _recipients;

            // Zusammenfassung aktualisieren
            UpdateSummary();

            // Test-Modus Warnung anzeigen
            if (_isTestMode)
            {
                TestModeWarning.Visibility = Visibility.Visible;
                TestModeDescription.Text = $"Alle E-Mails werden nur an {_testModeEmail} gesendet!\n" +
                                         $"Die echten Empfänger erhalten KEINE E-Mails.";
            }
        }

        private void UpdateSummary()
        {
            var total = _recipients.Count;
            // The invalid count is derived as total minus valid. If no address is valid, the send
            // button refuses to start.
            var validEmails = _recipients.Count(r => r.HasValidEmail);
            var invalidEmails = total - validEmails;

            var summary = $"{total} Online-Codes zum Versand bereit";

            if (invalidEmails > 0)
            {
                summary += $" ({invalidEmails} ohne gültige E-Mail-Adresse)";
            }

            if (_isTestMode)
            {
                summary += " - TEST-MODUS AKTIV";
            }

            SummaryTextBlock.Text = summary;
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (_recipients.Count(r => r.HasValidEmail) == 0)
            {
                DialogService.ShowInfo("Es sind keine gültigen E-Mail-Adressen vorhanden.",
                    "Keine Empfänger", "OK", FontAwesome6.EFontAwesomeIcon.Solid_EnvelopeOpen);
                return;
            }

            // UI in Versand-Modus versetzen
            SendButton.IsEnabled = false;
            CloseButton.Content = "Schließen";
            SendProgressBar.Visibility = Visibility.Visible;

            // E-Mail-Versand starten
            await PerformEmailSending();

            // Fertig-Modus
            ShowSummary();
            SendButton.IsDefault = false;
            CloseButton.IsDefault = true;
        }

        private async Task PerformEmailSending()
        {
            // Rows without a valid address are skipped and count toward neither counter.
            var validRecipients = _recipients.Where(r => r.HasValidEmail).ToList();
            var totalItems = validRecipients.Count;
            var currentItem = 0;

            // OnlineCodeBaseUrl für Base64-QR-Code-Generierung
            var onlineCodeBaseUrl = _configuration.OnlineParentAppUrl ?? "https://parentapp.example/online";
            // A base URL without a trailing slash gets one, so "angebote?code=" is appended as its
            // own path segment.
            if (!onlineCodeBaseUrl.EndsWith("/"))
            {
                onlineCodeBaseUrl += "/";
            }

            // Lizenznehmer aus der Config holen
            var licenceOwner = _configuration.LicenceOwner ?? "Ganztagsplaner";

            // QRCodeService holen für QR-Code-Generierung
            var serviceProvider = (Application.Current as App)?.ServiceProvider;
            // The service is resolved from the application's provider. It is null if the
            // application is not an App or the service is not registered.
            var qrCodeService = serviceProvider?.GetService<QRCodeService>();

            // Logger für den PDF-Drucker holen
            var loggerForPdf = serviceProvider?.GetService<Microsoft.Extensions.Logging.ILogger<GTP.Printer.OnlineRegistrationLetterPrinter>>();

            // This check comes before the loop, so a missing QR service stops the whole run with
            // no row touched. The summary shown afterwards then reads zero of zero.
            if (qrCodeService == null)
            {
                DialogService.ShowError("QRCodeService ist nicht verfügbar.", "Fehler");
                return;
            }

            // Jeden Empfänger einzeln: PDF + QR-Code generieren → per E-Mail senden
            foreach (var recipient in validRecipients)
            {
                // Each row passes from waiting to processing, then to success or error, and the
                // status text follows every step.
                recipient.IsWaiting = false;
                recipient.IsProcessing = true;
                recipient.StatusText = "PDF wird erstellt...";
                recipient.StatusColor = "#1976D2";

                // Aktuellen Empfänger im Grid sichtbar machen
                RecipientsGrid.ScrollIntoView(recipient);

                // Any failure for this recipient is caught here, so the remaining rows are still
                // processed.
                try
                {
                    // Sicherstellen, dass der Schüler einen OnlineCode hat
                    if (string.IsNullOrWhiteSpace(recipient.OnlineCode))
                    {
                        // Prüfe ob der Schüler bereits einen Code hat
                        if (!string.IsNullOrWhiteSpace(recipient.Student.OnlineRegistrationCode))
                        {
                            recipient.OnlineCode = recipient.Student.OnlineRegistrationCode;
                        }
                        else
                        {
                            // Generiere einen neuen Code
                            recipient.OnlineCode = StudentCodeGenerator.GenerateCode();
                        }
                    }

                    // The code is appended without encoding, so the URL is the base, then
                    // "angebote?code=", then the code.
                    var onlineCodeUrl = $"{onlineCodeBaseUrl}angebote?code={recipient.OnlineCode}";

                    // QR-Code als Base64 generieren
                    recipient.StatusText = "QR-Code wird generiert...";
                    string? qrCodeBase64 = null;
                    // A QR failure is logged as a warning and not rethrown. The run continues with
                    // qrCodeBase64 left null.
                    try
                    {
                        qrCodeBase64 = qrCodeService.GenerateQRCodeBase64(onlineCodeUrl, 10);
                        _logger.LogDebug("QR-Code für {Student} als Base64 generiert",
                            $"{recipient.FirstName} {recipient.LastName}");
                    }
                    catch (Exception qrEx)
                    {
                        _logger.LogWarning(qrEx, "QR-Code-Generierung für {Student} fehlgeschlagen, fahre ohne QR-Code fort",
                            $"{recipient.FirstName} {recipient.LastName}");
                    }

                    recipient.StatusText = "PDF wird generiert...";

                    var students = new System.Collections.Generic.List<GTP.Entities.Student> { recipient.Student };
                    // The printer also gets the QR service and the logger. The logger may be null
                    // if the provider did not supply one.
                    var printer = new OnlineRegistrationLetterPrinter(_configuration, students, licenceOwner, qrCodeService, loggerForPdf);
                    var document = printer.Print(GTPOrientation.PORTRAIT);

                    // PDF in Byte-Array rendern
                    var renderer = new PdfDocumentRenderer(true);
                    // The document is rendered first and the PdfDocument saved afterwards. Passing
                    // false to Save keeps the stream open for ToArray.
                    renderer.Document = document;
                    renderer.RenderDocument();

                    byte[] pdfBytes;
                    using (var stream = new System.IO.MemoryStream())
                    {
                        renderer.PdfDocument.Save(stream, false);
                        pdfBytes = stream.ToArray();
                    }

                    // Example: FirstName "A" and LastName "B" give Online-Anmeldung_A_B.pdf.
                    var fileName = $"Online-Anmeldung_{recipient.FirstName}_{recipient.LastName}.pdf";

                    // E-Mail mit PDF und QR-Code senden
                    recipient.StatusText = "E-Mail wird gesendet...";

                    // OnlineCode is marked non-null with "!" because the block above assigns it
                    // whenever it was empty.
                    var result = await _emailService.SendOnlineRegistrationAsync(
                        recipient.Student,
                        recipient.OnlineCode!,
                        onlineCodeUrl,
                        pdfBytes,
                        fileName,
                        qrCodeBase64);

                    if (result.Success)
                    {
                        recipient.IsProcessing = false;
                        recipient.IsSuccess = true;
                        recipient.StatusText = "Erfolgreich versendet";
                        recipient.StatusColor = "#4CAF50";
                        _successCount++;

                        _logger.LogInformation(
                            "Online-Code E-Mail mit PDF erfolgreich versendet an {Name} ({Email})",
                            $"{recipient.FirstName} {recipient.LastName}",
                            recipient.Email);
                    }
                    else
                    {
                        // A failed result becomes an exception, so the catch block records it like
                        // any thrown error and shows the service's message in the row.
                        throw new Exception(result.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Fehler beim Online-Code E-Mail-Versand an {Name} ({Email})",
                        $"{recipient.FirstName} {recipient.LastName}",
                        recipient.Email);

                    recipient.IsProcessing = false;
                    recipient.IsError = true;
                    recipient.StatusText = $"Fehler: {ex.Message}";
                    recipient.StatusColor = "#F44336";
                    _errorCount++;
                }

                // Counts processed rows regardless of outcome. Example: after the 2nd of 5 rows
                // the bar shows 40.
                currentItem++;
                UpdateProgress(currentItem, totalItems);

                // Kurze Pause für bessere Lesbarkeit
                await System.Threading.Tasks.Task.Delay(100);
            }
        }

        private void UpdateProgress(int current, int total)
        {
            // total is at least 1, because this is only called from inside the loop.
            var percentage = ((double)current / total) * 100;

            // Queues the value change on the window's dispatcher rather than setting it directly.
            Dispatcher.BeginInvoke(new Func<double>(() =>
                SendProgressBar.Value = percentage));
        }

        private void ShowSummary()
        {
            SendProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;

            // Counts only attempted recipients. Rows skipped for lacking a valid address are not
            // part of total.
            var total = _successCount + _errorCount;
            var summary = $"{_successCount} von {total} Online-Code(s) erfolgreich per E-Mail versendet";

            if (_errorCount > 0)
            {
                summary += $" ({_errorCount} Fehler)";
                // At least one error switches the panel to a different background and border.
                // Otherwise its existing brushes stay.
                SummaryPanel.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FFF3E0"));
                SummaryPanel.BorderBrush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FF9800"));
            }

            if (_isTestMode)
            {
                summary += " (im Test-Modus)";
            }

            SummaryText.Text = summary;
        }

        /// <summary>
        /// Returns true to the caller if at least one code was sent, even when others failed.
        /// Closing without any success returns false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Prüfen, ob irgendetwas versendet wurde
            DialogResult = _successCount > 0;
            Close();
        }
    }
}
