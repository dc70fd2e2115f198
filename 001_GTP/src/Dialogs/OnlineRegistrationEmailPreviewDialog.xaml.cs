/*
 * Shows a sample online-registration email built from a made-up student, a fixed demo code, a link
 * derived from the configured parent-app URL and a QR code of that link, and lets staff send it to
 * the configured BCC address. The constructor builds the preview first and then decides whether
 * sending is possible. LoadPreview stores the demo student, code, URLs and QR image in fields, and
 * the send handler reuses them. The send handler passes these values to the email service rather
 * than the HTML shown here, so the service builds the email that is actually sent.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using GTP.Config;
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;
using GTP.Services.OnlineParentApp;

namespace GTP.Dialogs
{
    /// <summary>
    /// Dialog zur Vorschau der Online-Anmeldungs-E-Mail-Vorlage mit Demo-Daten
    /// </summary>
    public partial class OnlineRegistrationEmailPreviewDialog : Window
    {
        private readonly Configuration _configuration;
        private readonly ILogger _logger;
        private readonly QRCodeService _qrCodeService;
        private readonly IEmailService _emailService;
        /// <summary>
        /// Set in LoadPreview and read again by SendTestEmailButton_Click, so the test email uses
        /// exactly the code, links and QR image shown in the preview.
        /// </summary>
        private Student? _sampleStudent;
        private string? _demoCode;
        private string? _demoUrl;
        private string? _demoBaseUrl;
        private string? _qrCodeBase64;

        public OnlineRegistrationEmailPreviewDialog(
            Configuration configuration,
            ILogger logger,
            QRCodeService qrCodeService,
            IEmailService emailService)
        {
            // Must run before anything else touches the named controls, because LoadPreview and
            // CheckEmailConfiguration write to them straight away.
            InitializeComponent();
            this.ApplyThemeTitleBar();

            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _qrCodeService = qrCodeService ?? throw new ArgumentNullException(nameof(qrCodeService));
            _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
            // The preview is built even when email is not configured; in that case
            // CheckEmailConfiguration only disables the send button.
            LoadPreview();
            CheckEmailConfiguration();
        }

        /// <summary>
        /// Prüft, ob die E-Mail-Konfiguration vollständig ist
        /// </summary>
        private void CheckEmailConfiguration()
        {
            // Prüfe SMTP-Einstellungen
            if (!_emailService.IsConfigured())
            {
                // SMTP is checked before the BCC address, so the tooltip names the first missing
                // setting. If both checks pass, the button keeps its default enabled state and its
                // tooltip shows the target address.
                SendTestEmailButton.IsEnabled = false;
                SendTestEmailButton.ToolTip = "SMTP ist nicht konfiguriert. Bitte konfigurieren Sie zuerst die E-Mail-Einstellungen.";
                return;
            }

            // Prüfe Test-E-Mail-Adresse (BCC)
            string? testEmail = _configuration.SmtpBccEmail;

            // A whitespace-only address counts as missing, matching the same test in the click
            // handler.
            if (string.IsNullOrWhiteSpace(testEmail))
            {
                SendTestEmailButton.IsEnabled = false;
                SendTestEmailButton.ToolTip = "Keine Test-/BCC-Adresse konfiguriert. Bitte hinterlegen Sie eine Test-E-Mail-Adresse in den Einstellungen.";
                return;
            }

            // Zieladresse im Tooltip anzeigen
            SendTestEmailButton.ToolTip = $"Sendet diese Vorschau-E-Mail an: {testEmail}";
        }

        /// <summary>
        /// Lädt die Vorschau mit Demo-Daten
        /// </summary>
        private void LoadPreview()
        {
            // Any exception while building is logged and shown to the user, and the dialog stays
            // open with whatever fields were already filled.
            try
            {
                // Erstelle Demo-Schüler
                _sampleStudent = CreateSampleStudent();

                // Generiere demo Zugriffscode und URL
                _demoCode = "ABC-123-XYZ";
                _demoBaseUrl = _configuration.OnlineParentAppUrl ?? "https://parentportal.example/online";
                if (!_demoBaseUrl.EndsWith("/"))
                    _demoBaseUrl += "/";

                // Direktlink mit Code-Parameter
                _demoUrl = $"{_demoBaseUrl}angebote?code={_demoCode}";

                // Generiere Demo-QR-Code für die Vorschau
                try
                {
                    // The QR code encodes the full link including the code, not just the base URL.
                    _qrCodeBase64 = _qrCodeService.GenerateQRCodeBase64(_demoUrl, 10);
                    _logger.LogDebug("Demo-QR-Code für Vorschau generiert");
                }
                catch (Exception qrEx)
                {
                    _logger.LogWarning(qrEx, "QR-Code-Generierung für Vorschau fehlgeschlagen");
                    // A QR failure is not fatal: the access block here and the later test email
                    // both receive null for the image.
                    _qrCodeBase64 = null; // Fallback: Nur Text
                }

                // Generiere E-Mail-Inhalt
                string emailBody = BuildEmailBody(_sampleStudent, _demoCode, _demoUrl, _demoBaseUrl, _qrCodeBase64);

                // Setze Felder
                string fromName = _configuration.SmtpFromName ?? "Ganztagsplaner";
                // Shown as "Name <address>" and used only for display; the send call does not pass
                // a sender.
                string fromEmail = _configuration.SmtpFromEmail ?? "schule@example.com";
                FromTextBlock.Text = $"{fromName} <{fromEmail}>";

                // The default subject contains {Schule}, which ReplacePlaceholders fills from
                // LicenceOwner before EnsureSchoolInSubject runs.
                string subject = _configuration.OnlineRegistrationLetterHeading ?? "Online-Anmeldung Ganztagsangebot – {Schule}";

                // Ersetze Platzhalter im Betreff
                subject = ReplacePlaceholders(subject, _sampleStudent, _demoCode, _demoBaseUrl, _demoUrl);

                // Stelle sicher, dass Schulname im Betreff enthalten ist
                subject = EmailService.EnsureSchoolInSubject(subject, _configuration.LicenceOwner);

                // The send handler later copies this text into its confirmation message.
                SubjectTextBlock.Text = subject;

                // Lade HTML in WebBrowser
                EmailBodyBrowser.NavigateToString(emailBody);

                _logger.LogInformation("E-Mail-Vorschau erfolgreich geladen");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der E-Mail-Vorschau");
                DialogService.ShowError($"Fehler beim Laden der Vorschau:\n\n{ex.Message}", "Fehler");
            }
        }

        /// <summary>
        /// Erstellt einen Demo-Schüler für die Vorschau
        /// </summary>
        private Student CreateSampleStudent()
        {
            // The email address here is never used for sending; the send handler copies this
            // student and swaps in the test address.
            return new Student
            {
                Id = -1, // Demo-ID
                FirstName = "Maxi",
                LastName = "Mustermann",
                Email = "max.mustermann@example.com",
                SchoolClass = new SchoolClass
                {
                    Id = -1,
                    Name = "4a"
                }
            };
        }

        /// <summary>
        /// Erstellt den E-Mail-Body als HTML
        /// </summary>
        private string BuildEmailBody(Student student, string registrationCode, string registrationUrl, string baseUrl, string? qrCodeBase64)
        {
            // Sections are appended in a fixed order: intro, main text, child line, access block,
            // deadline, closing text. Each configured text section is left out when it is null or
            // whitespace.
            var sb = "<div>";

            // Einleitungstext
            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterIntroText))
            {
                // Placeholders are replaced before the Markdown conversion. Configured text and
                // substituted values go into the HTML as they are; only the child line below is
                // HTML-encoded.
                var introText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterIntroText, student, registrationCode, baseUrl, registrationUrl);
                introText = ConvertMarkdownToHtml(introText);
                sb += $"<p>{introText}</p>";
            }

            // Haupttext
            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterMainText))
            {
                var mainText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterMainText, student, registrationCode, baseUrl, registrationUrl);
                mainText = ConvertMarkdownToHtml(mainText);
                sb += $"<p>{mainText}</p>";
            }

            // Schülerinformationen
            sb += $"<p>Kind: {System.Net.WebUtility.HtmlEncode(student.FirstName)} {System.Net.WebUtility.HtmlEncode(student.LastName)} (Klasse {System.Net.WebUtility.HtmlEncode(student.SchoolClass?.Name ?? "")})</p>";

            // Anmelde-Informationen
            sb += EmailService.BuildOnlineAccessHtmlBlock(registrationCode, baseUrl, registrationUrl, qrCodeBase64);

            // Frist (falls vorhanden) - als rotes Callout
            if (_configuration.OnlineSelectionDeadline.HasValue)
            {
                // Appears only when a deadline is set. It is rendered in red with date and time
                // and followed by "Uhr".
                sb += $"<p style='color: #d32f2f;'><strong>Anmeldefrist:</strong> {_configuration.OnlineSelectionDeadline.Value:dd.MM.yyyy HH:mm} Uhr</p>";
            }

            // Schlusstext
            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterClosingText))
            {
                var closingText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterClosingText, student, registrationCode, baseUrl, registrationUrl);
                closingText = ConvertMarkdownToHtml(closingText);
                sb += $"<p>{closingText}</p>";
            }

            // Closes the wrapper div that was opened at the start before the body is placed into
            // the page template.
            sb += "</div>";

            // In HTML-Template wrappen
            return WrapInHtmlTemplate(sb);
        }

        /// <summary>
        /// Ersetzt Platzhalter im Text
        /// </summary>
        private string ReplacePlaceholders(string text, Student student, string? registrationCode = null, string? baseUrl = null, string? personalLink = null)
        {
            // Null or empty text comes back unchanged.
            if (string.IsNullOrEmpty(text))
                return text;

            // Missing values become empty strings, so a known token never survives into the
            // output. Matching is ordinal and case-sensitive, so "{vorname}" stays as it is. {Url}
            // gets the base URL, while {Link} and {AnmeldeLink} get the full link with code. For
            // example, "Hallo {Vorname} [Nachname], Klasse {Klasse}" becomes "Hallo Maxi
            // Mustermann, Klasse 4a".
            var schoolName = _configuration.LicenceOwner ?? "";
            text = text.Replace("{Vorname}", student.FirstName ?? "");
            text = text.Replace("{Nachname}", student.LastName ?? "");
            text = text.Replace("{Klasse}", student.SchoolClass?.Name ?? "");
            text = text.Replace("{Schule}", schoolName);
            text = text.Replace("{Code}", registrationCode ?? "");
            text = text.Replace("{Url}", baseUrl ?? "");
            text = text.Replace("{Link}", personalLink ?? "");
            text = text.Replace("{AnmeldeLink}", personalLink ?? "");

            // Auch eckige Klammern-Varianten
            text = text.Replace("[Vorname]", student.FirstName ?? "");
            text = text.Replace("[Nachname]", student.LastName ?? "");
            text = text.Replace("[Klasse]", student.SchoolClass?.Name ?? "");
            text = text.Replace("[Schule]", schoolName);
            text = text.Replace("[Code]", registrationCode ?? "");
            text = text.Replace("[Url]", baseUrl ?? "");
            text = text.Replace("[Link]", personalLink ?? "");
            text = text.Replace("[AnmeldeLink]", personalLink ?? "");

            return text;
        }

        /// <summary>
        /// Konvertiert einfaches Markdown zu HTML
        /// </summary>
        private string ConvertMarkdownToHtml(string markdown)
        {
            // Bold is converted first so the italic pattern, whose lookarounds skip any asterisk
            // next to another, cannot consume the double asterisks. For example, "**A** und *b*"
            // becomes "<strong>A</strong> und <em>b</em>". Because "." does not match a newline,
            // markers spanning two lines are left as they are. Newlines become <br/> only
            // afterwards, and a "\r" is kept.
            if (string.IsNullOrEmpty(markdown))
                return markdown;

            // **bold** -> <strong>bold</strong>
            markdown = System.Text.RegularExpressions.Regex.Replace(
                markdown,
                @"\*\*(.+?)\*\*",
                "<strong>$1</strong>");

            // *italic* -> <em>italic</em>
            markdown = System.Text.RegularExpressions.Regex.Replace(
                markdown,
                @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)",
                "<em>$1</em>");

            // Zeilenumbrüche
            markdown = markdown.Replace("\n", "<br/>");

            return markdown;
        }

        /// <summary>
        /// Wraps content in HTML template
        /// </summary>
        private string WrapInHtmlTemplate(string content)
        {
            // This is an interpolated verbatim string, so any literal brace added here (for
            // example a CSS block) must be doubled. The footer time is taken when the preview is
            // built, not when an email is sent.
            return $@"
<!DOCTYPE html>
<html lang='de'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>Ganztagsplaner</title>
</head>
<body style='font-family: Arial, sans-serif; line-height: 1.6; color: #333; max-width: 800px; margin: 0 auto; padding: 20px;'>
    <div style='background-color: #f8f9fa; padding: 20px; border-radius: 8px;'>
        {content}
    </div>
    <div style='margin-top: 30px; padding-top: 20px; border-top: 1px solid #ddd; color: #666; font-size: 12px;'>
        <p>Diese E-Mail wurde automatisch vom Ganztagsplaner erstellt.</p>
        <p>Gesendet am: {DateTime.Now:dd.MM.yyyy HH:mm} Uhr</p>
    </div>
</body>
</html>";
        }

        /// <summary>
        /// Event-Handler für "Test-E-Mail senden" Button
        /// </summary>
        private async void SendTestEmailButton_Click(object sender, RoutedEventArgs e)
        {
            // The address is read again at click time instead of trusting the button state set in
            // the constructor.
            string? testEmail = _configuration.SmtpBccEmail;

            if (string.IsNullOrWhiteSpace(testEmail))
            {
                DialogService.ShowInfo(
                    "Keine Test-/BCC-Adresse konfiguriert.\n\n" +
                    "Bitte hinterlegen Sie eine Test-E-Mail-Adresse in den Einstellungen.",
                    "Keine Test-Adresse",
                    "OK",
                    FontAwesome6.EFontAwesomeIcon.Solid_Bell);
                return;
            }

            // Bestätigung einholen
            var confirmMessage = $"Möchten Sie diese Vorschau-E-Mail wirklich an die Test-Adresse senden?\n\n" +
                                $"Empfänger: {testEmail}\n" +
                                $"Betreff: {SubjectTextBlock.Text}\n\n" +
                                $"Die E-Mail enthält den Demo-QR-Code und Beispieldaten.";

            // If the user cancels, the handler returns before the button or the status display are
            // changed.
            if (!DialogService.ConfirmAction(
                confirmMessage,
                this,
                title: "Test-E-Mail senden",
                kind: ConfirmKind.Primary,
                confirmText: "Senden",
                cancelText: "Abbrechen",
                icon: FontAwesome6.EFontAwesomeIcon.Solid_PaperPlane))
                return;

            // UI für Versand vorbereiten
            SendTestEmailButton.IsEnabled = false;
            // The button stays disabled until the success delay ends or the error path re-enables
            // it, so a second click cannot start a parallel send while the first is awaited.
            ShowSendStatus("sending", "E-Mail wird gesendet...");

            try
            {
                // The sample is copied rather than changed, so the preview student keeps its own
                // address; the SchoolClass object is shared between both. The send call attaches no
                // PDF.
                _logger.LogInformation("Sende Test-E-Mail an {Email}", testEmail);

                // Erstelle Student-Objekt mit Test-E-Mail für den Versand
                var testStudent = new Student
                {
                    Id = _sampleStudent!.Id,
                    FirstName = _sampleStudent.FirstName,
                    LastName = _sampleStudent.LastName,
                    Email = testEmail, // Test-E-Mail-Adresse
                    SchoolClass = _sampleStudent.SchoolClass
                };

                // Versende Test-E-Mail mit Demo-QR-Code
                var result = await _emailService.SendOnlineRegistrationAsync(
                    testStudent,
                    _demoCode!,
                    _demoUrl!,
                    qrCodeBase64: _qrCodeBase64, // Demo QR-Code für die Test-E-Mail
                    registrationBaseUrl: _demoBaseUrl);

                // On success the status stays visible for three seconds, and only then is the
                // button enabled again and the status hidden.
                if (result.Success)
                {
                    ShowSendStatus("success", $"✓ Test-E-Mail erfolgreich an {testEmail} gesendet!");
                    _logger.LogInformation("Test-E-Mail erfolgreich an {Email} gesendet", testEmail);

                    // Nach 3 Sekunden Button wieder aktivieren
                    await Task.Delay(3000);
                    SendTestEmailButton.IsEnabled = true;
                    HideSendStatus();
                }
                else
                {
                    // A failed result is turned into an exception so it takes the same logging,
                    // error dialog and reset path as a thrown error; without a message it reads
                    // "Unbekannter Fehler".
                    throw new Exception(result.ErrorMessage ?? "Unbekannter Fehler");
                }
            }
            catch (Exception ex)
            {
                // The error status is shown while the error dialog is open, and is hidden and the
                // button re-enabled only after ShowError returns.
                _logger.LogError(ex, "Fehler beim Senden der Test-E-Mail an {Email}", testEmail);
                ShowSendStatus("error", "✗ Fehler beim Senden");

                DialogService.ShowError(
                    $"Fehler beim Senden der Test-E-Mail:\n\n{ex.Message}\n\n" +
                    "Bitte überprüfen Sie die SMTP-Einstellungen.",
                    "Fehler beim E-Mail-Versand");

                SendTestEmailButton.IsEnabled = true;
                HideSendStatus();
            }
        }

        /// <summary>
        /// Zeigt Versand-Status an
        /// </summary>
        private void ShowSendStatus(string status, string message)
        {
            // The panel and text are always updated. Only "sending", "success" and "error" change
            // the icon and colours, so any other status keeps the previous ones. The spinner spins
            // only while sending.
            SendStatusPanel.Visibility = Visibility.Visible;
            SendStatusText.Text = message;

            if (status == "sending")
            {
                SendStatusIcon.Icon = FontAwesome6.EFontAwesomeIcon.Solid_Spinner;
                SendStatusIcon.Spin = true;
                SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2"));
                SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2"));
            }
            else if (status == "success")
            {
                SendStatusIcon.Icon = FontAwesome6.EFontAwesomeIcon.Solid_CircleCheck;
                SendStatusIcon.Spin = false;
                SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
            }
            else if (status == "error")
            {
                SendStatusIcon.Icon = FontAwesome6.EFontAwesomeIcon.Solid_CircleXmark;
                SendStatusIcon.Spin = false;
                SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
                SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
            }
        }

        /// <summary>
        /// Versteckt Versand-Status
        /// </summary>
        private void HideSendStatus()
        {
            // Collapsed rather than Hidden, so the empty panel takes up no layout space.
            SendStatusPanel.Visibility = Visibility.Collapsed;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The XAML marks this button IsCancel, so pressing Esc takes the same path.
            Close();
        }
    }
}
