/*
 * Builds HTML e-mails for parents and sends them over SMTP with MailKit, and offers a connection
 * test and a plain test mail. Each send method first checks the student and the address. It then
 * fills the configured templates through ReplacePlaceholders and ConvertMarkdownToHtml and
 * assembles an HTML fragment. Next it picks the recipients: either the test-mode address or the
 * parent addresses parsed from Student.Email. The fragment is framed by WrapInHtmlTemplate and the
 * MimeMessage goes to SendEmailAsync, which opens a fresh connection for every message. All
 * settings come from the shared Configuration and are read when a call runs, and failures are
 * returned as tuples or EmailResult values rather than thrown.
 */
using System.Text;
using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Types;
using GTP.Utils;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace GTP.Services;

/// <summary>
/// Implementierung des E-Mail-Services für SMTP-basierte E-Mail-Versendung.
/// </summary>
public class EmailService : IEmailService
{
    /// <summary>
    /// Settings are read from this object on every call and never cached here, so a changed
    /// Configuration value applies to the next mail.
    /// </summary>
    private readonly Configuration _configuration;
    private readonly ILogger<EmailService> _logger;

    /// <summary>
    /// Both dependencies are required, so a null argument throws at construction instead of on the
    /// first send.
    /// </summary>
    public EmailService(Configuration configuration, ILogger<EmailService> logger)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Testet die SMTP-Verbindung ohne eine E-Mail zu senden.
    /// </summary>
    public async Task<(bool Success, string Message)> TestSmtpConnectionAsync()
    {
        // Checked first so that an incomplete setup returns a readable message without opening a
        // socket.
        if (!IsConfigured())
        {
            return (false, "SMTP ist nicht vollständig konfiguriert. Bitte überprüfen Sie die Einstellungen.");
        }

        try
        {
            // The using declaration disposes the client even when connecting or authenticating
            // throws into the catch below.
            using var client = new SmtpClient();

            // This uses the same option choice as SendEmailAsync, so a passing test reflects the
            // transport settings that real mails will use.
            var secureSocketOptions = GetSecureSocketOptions();

            _logger.LogInformation("Verbinde mit {Server}:{Port} mit {SecureOptions}",
                _configuration.SmtpServer, _configuration.SmtpPort, secureSocketOptions);

            await client.ConnectAsync(
                _configuration.SmtpServer,
                _configuration.SmtpPort,
                secureSocketOptions);

            var password = _configuration.SmtpPasswordDecrypted;
            // Authentication is part of the test, so a reachable server with wrong credentials
            // still reports failure.
            await client.AuthenticateAsync(_configuration.SmtpUsername, password);
            // Passing true sends QUIT before closing; no message is sent at any point in this
            // test.
            await client.DisconnectAsync(true);

            _logger.LogInformation("SMTP-Verbindungstest erfolgreich");
            return (true, "Verbindung erfolgreich hergestellt und authentifiziert!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SMTP-Verbindungstest fehlgeschlagen");

            var errorMessage = ex.Message;
            // Only SmtpProtocolException gets the appended list of which SSL setting each common
            // port expects; other exception types return their bare message.
            if (ex is SmtpProtocolException)
            {
                errorMessage += "\n\nHinweis: Bitte prüfen Sie:\n- Port 465: SSL/TLS aktivieren\n- Port 587: SSL/TLS aktivieren (STARTTLS)\n- Port 25: SSL/TLS deaktivieren";
            }

            return (false, $"Verbindung fehlgeschlagen: {errorMessage}");
        }
    }

    /// <summary>
    /// Ermittelt die korrekten Secure Socket Options basierend auf Port und Konfiguration.
    /// </summary>
    private SecureSocketOptions GetSecureSocketOptions()
    {
        // Port 465: SSL/TLS sollte aktiv sein (implizites TLS)
        if (_configuration.SmtpPort == 465)
        {
            // Port 465 overrides the SmtpUseSsl flag: even with SSL switched off, the client
            // starts TLS immediately on connect.
            return SecureSocketOptions.SslOnConnect;
        }

        // Port 587: STARTTLS für explizites TLS
        if (_configuration.SmtpPort == 587 && _configuration.SmtpUseSsl)
        {
            // For port 587 this gives the same value that the fall-through at the end would give;
            // the branch only spells out the port rule.
            return SecureSocketOptions.StartTls;
        }

        // Port 25 oder Port 587 ohne SSL: StartTLS wenn SSL aktiv, sonst None
        if (!_configuration.SmtpUseSsl)
        {
            // Traced cases: port 25 or 587 with SSL off gives None, port 25 with SSL on reaches
            // the final StartTls, and any other port follows the same flag rule.
            return SecureSocketOptions.None;
        }

        // Standard: STARTTLS wenn SSL aktiv ist
        return SecureSocketOptions.StartTls;
    }

    /// <summary>
    /// Sendet eine Test-E-Mail an die angegebene Adresse.
    /// </summary>
    public async Task<(bool Success, string Message)> SendTestEmailAsync(string recipientEmail)
    {
        // Blank input is rejected before validation so that the caller gets a distinct message for
        // a missing address.
        if (string.IsNullOrWhiteSpace(recipientEmail))
        {
            return (false, "Keine Empfänger-Adresse angegeben.");
        }

        // Validation goes through the same helper as the parent mails, see IsValidEmail.
        if (!IsValidEmail(recipientEmail))
        {
            return (false, "Ungültige E-Mail-Adresse.");
        }

        try
        {
            var message = new MimeMessage();
            // The ?? operator only replaces null, so an empty SmtpFromName gives an empty display
            // name rather than the fallback label.
            message.From.Add(new MailboxAddress(
                _configuration.SmtpFromName ?? "Ganztagsplaner",
                _configuration.SmtpFromEmail));
            // Test mails always go to the address given; test mode and SmtpBccEmail are not
            // consulted in this method.
            message.To.Add(new MailboxAddress("", recipientEmail));
            message.Subject = "[TEST] E-Mail-Konfiguration Ganztagsplaner";

            // The timestamp in the body uses the local clock of the machine running the program.
            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = $@"
                        <html>
                        <body style='font-family: Arial, sans-serif;'>
                            <h2>Test-E-Mail</h2>
                            <p>Dies ist eine Test-E-Mail vom Ganztagsplaner.</p>
                            <p>Ihre SMTP-Konfiguration funktioniert korrekt!</p>
                            <hr/>
                            <p style='color: #666; font-size: 12px;'>
                                Gesendet am: {DateTime.Now:dd.MM.yyyy HH:mm:ss}<br/>
                                Von: {_configuration.SmtpFromEmail}
                            </p>
                        </body>
                        </html>"
            };

            message.Body = bodyBuilder.ToMessageBody();

            // Exceptions from connecting, authenticating or sending reach the catch below and are
            // returned as the message text.
            await SendEmailAsync(message);

            _logger.LogInformation("Test-E-Mail erfolgreich an {Email} gesendet", recipientEmail);
            return (true, "Test-E-Mail erfolgreich gesendet!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Senden der Test-E-Mail an {Email}", recipientEmail);
            return (false, $"Fehler beim Senden: {ex.Message}");
        }
    }

    /// <summary>
    /// Sendet einen Elternbrief-E-Mail an einen Schüler.
    /// </summary>
    public async Task<EmailResult> SendParentLetterAsync(Student student, byte[]? pdfAttachment = null, string? pdfFileName = null)
    {
        // The guards run in this order so that a null student never reaches the member accesses
        // that follow; each failure returns an EmailResult instead of throwing.
        if (student == null)
        {
            return EmailResult.CreateError("", "Kein Schüler angegeben");
        }

        if (string.IsNullOrWhiteSpace(student.Email))
        {
            return EmailResult.CreateError("", "Keine E-Mail-Adresse beim Schüler hinterlegt");
        }

        // The raw field, which may hold several addresses separated by ';', is echoed back in the
        // error result.
        if (!IsValidEmail(student.Email))
        {
            return EmailResult.CreateError(student.Email, "Ungültige E-Mail-Adresse");
        }

        try
        {
            // Text mit Platzhalterersetzung
            var heading = ReplacePlaceholders(_configuration.LetterToParentsHeading ?? "Information Ganztagsangebot", student);
            // Placeholders are replaced before the markdown step, so inserted values such as names
            // also pass through ConvertMarkdownToHtml; the heading becomes the subject and is
            // never converted.
            var text = ReplacePlaceholders(_configuration.LetterToParentsText ?? "", student);
            var ending = ReplacePlaceholders(_configuration.LetterToParentsEnding ?? "", student);

            // DEBUG: Log heading
            _logger.LogDebug("E-Mail-Elternbrief für {Student}: Heading={Heading}", student.FirstName + " " + student.LastName, heading);


            // HTML-Body erstellen
            var htmlBody = $"<div>";

            // Datum rechtsbündig
            htmlBody += $"<p style='text-align: right; color: #666; font-size: 11px;'>{DateTime.Now:dd.MM.yyyy}</p>";

            // Text and ending are optional and a blank template adds no paragraph, whereas the
            // date line and the offering section are always present.
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Markdown in HTML konvertieren
                text = ConvertMarkdownToHtml(text);
                // ConvertMarkdownToHtml has already turned the line breaks into <br/>, so the
                // whole multi-line template sits inside a single paragraph.
                htmlBody += $"<p>{text}</p>";
            }

            // Angebotsliste mit modernem GroupBox-Styling
            var offeringsHtml = GenerateOfferingsHtml(student);
            // GenerateOfferingsHtml returns a notice paragraph when nothing is booked, so this
            // section is never empty.
            htmlBody += offeringsHtml;

            // DEBUG: Log number of Participations
            _logger.LogDebug("Angebotsliste generiert, {Count} Participations", student.Participations?.Count ?? 0);

            if (!string.IsNullOrWhiteSpace(ending))
            {
                // Markdown in HTML konvertieren
                ending = ConvertMarkdownToHtml(ending);
                // The top margin separates the closing text from the offering table or list above
                // it.
                htmlBody += $"<p style='margin-top: 30px;'>{ending}</p>";
            }

            htmlBody += "</div>";

            // Message erstellen
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(
                _configuration.SmtpFromName ?? "Ganztagsplaner",
                _configuration.SmtpFromEmail));

            // TEST-MODUS: Alle E-Mails an Test-Adresse umleiten
            if (_configuration.SmtpTestMode && !string.IsNullOrWhiteSpace(_configuration.SmtpBccEmail))
            {
                // Redirection needs both the flag and a non-blank SmtpBccEmail; with test mode on
                // but no address, the else branch sends to the real parents.
                message.To.Add(new MailboxAddress("", _configuration.SmtpBccEmail));

                // Test-Hinweis in Subject und Body einfügen
                heading = "[TEST-MODUS] " + heading;

                // Original-Empfänger am Anfang des Body anzeigen
                var testHeader = $"<div style='background-color: #fff3cd; border: 2px solid #ffc107; padding: 10px; margin-bottom: 20px;'>" +
                                $"<strong>TEST-MODUS AKTIV</strong><br/>" +
                                $"Diese E-Mail wäre an <strong>{student.Email}</strong> gegangen.<br/>" +
                                $"Kind: {student.FirstName} {student.LastName}</div>";

                // The banner is put in front of the fragment before WrapInHtmlTemplate, so it
                // shows at the top of the framed content; the parents' addresses appear only as
                // text and are never added as recipients.
                htmlBody = testHeader + htmlBody;
            }
            else
            {
                // LIVE-MODUS: Normaler Empfänger (kann semikolon-separiert mehrere enthalten)
                AddParentRecipients(message, student);
            }

            // The subject is set after the test branch so that the prefix added there ends up in
            // it.
            message.Subject = heading;

            // Body mit Attachment
            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = WrapInHtmlTemplate(htmlBody)
            };

            // PDF als Attachment hinzufügen (nur wenn vorhanden)
            if (pdfAttachment != null && pdfAttachment.Length > 0)
            {
                // The ?? operator keeps an empty but non-null file name; only a null name gets the
                // one built from the child's names.
                var fileName = pdfFileName ?? $"Elternbrief_{student.FirstName}_{student.LastName}.pdf";
                // The attachment is added only for a non-empty array; without one the mail carries
                // HTML only.
                bodyBuilder.Attachments.Add(fileName, pdfAttachment, new MimeKit.ContentType("application", "pdf"));
                _logger.LogInformation("PDF-Elternbrief als Attachment hinzugefügt: {FileName}, Größe: {Size} bytes", fileName, pdfAttachment.Length);
            }

            // ToMessageBody builds a multipart body when an attachment exists and a single HTML
            // part otherwise.
            message.Body = bodyBuilder.ToMessageBody();

            await SendEmailAsync(message);

            _logger.LogInformation("Elternbrief-E-Mail gesendet an {Email} für {Student}", _configuration.SmtpTestMode ? _configuration.SmtpBccEmail : student.Email, student.FirstName + " " + student.LastName);
            // The result carries the student's own address field even in test mode, so callers see
            // whom the mail was meant for.
            return EmailResult.CreateSuccess(student.Email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Senden der Elternbrief-E-Mail für {Student}", student.FirstName + " " + student.LastName);
            // Any failure while building or sending, including SMTP errors, becomes an error
            // result, so one failing student does not throw out of this method.
            return EmailResult.CreateError(student.Email, ex.Message);
        }
    }

    /// <summary>
    /// Sendet eine Online-Registrierungs-E-Mail an einen Schüler.
    /// </summary>
    public async Task<EmailResult> SendOnlineRegistrationAsync(Student student, string registrationCode, string registrationUrl, byte[]? pdfAttachment = null, string? pdfFileName = null, string? qrCodeBase64 = null, string? registrationBaseUrl = null)
    {
        // Same guard order and messages as SendParentLetterAsync.
        if (student == null)
        {
            return EmailResult.CreateError("", "Kein Schüler angegeben");
        }

        if (string.IsNullOrWhiteSpace(student.Email))
        {
            return EmailResult.CreateError("", "Keine E-Mail-Adresse beim Schüler hinterlegt");
        }

        if (!IsValidEmail(student.Email))
        {
            return EmailResult.CreateError(student.Email, "Ungültige E-Mail-Adresse");
        }

        try
        {
            // Basis-URL primär aus registrationBaseUrl; fehlt sie, wird sie aus
            // der persönlichen Anmelde-URL (registrationUrl) abgeleitet.
            var baseUrl = NormalizeBaseUrl(registrationBaseUrl)
                          ?? DeriveBaseUrlFromPersonalLink(registrationUrl);
            // The personal link is used exactly as passed, and only the base URL is normalized or
            // derived. If registrationBaseUrl is blank, the base URL is taken from the link's
            // scheme, host and port. If both are unusable, baseUrl is null: {Url} becomes empty
            // and the block skips the page paragraph.
            var personalLink = registrationUrl;

            // The subject is built before the test-mode branch, so the test prefix goes in front
            // of the final subject, including any school name that EnsureSchoolInSubject appended.
            var subject = BuildOnlineRegistrationSubject(student, registrationCode, baseUrl, personalLink);

            // HTML-Body erstellen
            var htmlBody = $"<div>";

            // Begrüßungstext (Einleitung)
            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterIntroText))
            {
                // Each section passes the code, base URL and link, so {Code}, {Url} and {Link}
                // resolve in the intro, main and closing texts, unlike in the parent letter.
                var introText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterIntroText, student, registrationCode, baseUrl, personalLink);
                introText = ConvertMarkdownToHtml(introText);
                htmlBody += $"<p>{introText}</p>";
            }

            // Haupttext
            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterMainText))
            {
                var mainText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterMainText, student, registrationCode, baseUrl, personalLink);
                mainText = ConvertMarkdownToHtml(mainText);
                htmlBody += $"<p>{mainText}</p>";
            }

            // Kind-Info
            htmlBody += $"<p>Kind: {System.Net.WebUtility.HtmlEncode(student.FirstName)} {System.Net.WebUtility.HtmlEncode(student.LastName)} (Klasse {System.Net.WebUtility.HtmlEncode(student.SchoolClass?.Name ?? "")})</p>";

            // Anmelde-Block: Basis-URL + (optional) QR-Code + Code + persönlicher Direktlink.
            htmlBody += BuildOnlineAccessHtmlBlock(registrationCode, baseUrl, personalLink, qrCodeBase64);

            // Anmeldefrist
            if (_configuration.OnlineSelectionDeadline.HasValue)
            {
                // The deadline is shown only when one is configured, formatted with date, hours
                // and minutes followed by "Uhr".
                htmlBody += $"<p style='color: #d32f2f;'><strong>Anmeldefrist:</strong> {_configuration.OnlineSelectionDeadline.Value:dd.MM.yyyy HH:mm} Uhr</p>";
            }

            // Abschluss-Text
            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterClosingText))
            {
                var closingText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterClosingText, student, registrationCode, baseUrl, personalLink);
                closingText = ConvertMarkdownToHtml(closingText);
                htmlBody += $"<p>{closingText}</p>";
            }

            htmlBody += "</div>";

            // Message erstellen
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(
                _configuration.SmtpFromName ?? "Ganztagsplaner",
                _configuration.SmtpFromEmail));

            // TEST-MODUS: Alle E-Mails an Test-Adresse umleiten
            if (_configuration.SmtpTestMode && !string.IsNullOrWhiteSpace(_configuration.SmtpBccEmail))
            {
                message.To.Add(new MailboxAddress("", _configuration.SmtpBccEmail));

                // Test-Hinweis in Subject und Body einfügen
                subject = "[TEST-MODUS] " + subject;

                // Original-Empfänger am Anfang des Body anzeigen
                var testHeader = $"<div style='background-color: #fff3cd; border: 2px solid #ffc107; padding: 10px; margin-bottom: 20px;'>" +
                                $"<strong>TEST-MODUS AKTIV</strong><br/>" +
                                $"Diese E-Mail wäre an <strong>{student.Email}</strong> gegangen.<br/>" +
                                $"Kind: {student.FirstName} {student.LastName}</div>";

                htmlBody = testHeader + htmlBody;
            }
            else
            {
                // LIVE-MODUS: Normaler Empfänger (kann semikolon-separiert mehrere enthalten)
                AddParentRecipients(message, student);
            }

            message.Subject = subject;

            // Body mit Attachment
            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = WrapInHtmlTemplate(htmlBody)
            };

            // PDF als Attachment hinzufügen (nur wenn vorhanden)
            if (pdfAttachment != null && pdfAttachment.Length > 0)
            {
                // The same null-only fallback as in the parent letter, but with a different file
                // name prefix.
                var fileName = pdfFileName ?? $"Online-Anmeldung_{student.FirstName}_{student.LastName}.pdf";
                bodyBuilder.Attachments.Add(fileName, pdfAttachment, new MimeKit.ContentType("application", "pdf"));
                _logger.LogInformation("PDF-Attachment hinzugefügt: {FileName}, Größe: {Size} bytes", fileName, pdfAttachment.Length);
            }

            message.Body = bodyBuilder.ToMessageBody();

            await SendEmailAsync(message);

            _logger.LogInformation("Online-Registrierungs-E-Mail gesendet an {Email} für {Student} mit Code {Code}",
                _configuration.SmtpTestMode ? _configuration.SmtpBccEmail : student.Email,
                student.FirstName + " " + student.LastName, registrationCode);
            return EmailResult.CreateSuccess(student.Email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Senden der Online-Registrierungs-E-Mail für {Student}", student.FirstName + " " + student.LastName);
            return EmailResult.CreateError(student.Email, ex.Message);
        }
    }

    /// <summary>
    /// Sendet eine Ausfall-Meldung an einen Schüler.
    /// </summary>
    public async Task<EmailResult> SendCancellationNoticeAsync(Student student, Offering offering, DateTime cancellationDate, string? additionalInformation = null)
    {
        if (student == null)
        {
            return EmailResult.CreateError("", "Kein Schüler angegeben");
        }

        if (offering == null)
        {
            // Student.Email may still be null at this point, hence the empty fallback; the address
            // checks follow below.
            return EmailResult.CreateError(student.Email ?? "", "Kein Angebot angegeben");
        }

        if (string.IsNullOrWhiteSpace(student.Email))
        {
            return EmailResult.CreateError("", "Keine E-Mail-Adresse beim Schüler hinterlegt");
        }

        if (!IsValidEmail(student.Email))
        {
            return EmailResult.CreateError(student.Email, "Ungültige E-Mail-Adresse");
        }

        try
        {
            // Platzhalter ersetzen
            var heading = ReplaceCancellationPlaceholders(
                _configuration.CancellationNoticeHeading ?? "Ausfall: [Angebot] am [Datum]",
                student, offering, cancellationDate, additionalInformation);

            // The default texts use **…** markers that the markdown step turns bold, and they show
            // which placeholders the cancellation path understands.
            var text = ReplaceCancellationPlaceholders(
                _configuration.CancellationNoticeText ?? "Sehr geehrte Eltern,\n\nleider muss das Angebot **[Angebot]** am **[Tag], [Datum]** kurzfristig ausfallen.\n\nIhr Kind [Vorname] [Nachname] ([Klasse]) ist diesem Angebot zugewiesen und daher von dem Ausfall betroffen.",
                student, offering, cancellationDate, additionalInformation);

            var ending = ReplaceCancellationPlaceholders(
                _configuration.CancellationNoticeEnding ?? "Mit freundlichen Grüßen\nIhre Schule",
                student, offering, cancellationDate, additionalInformation);

            // HTML-Body erstellen (modernes HTML5-Template)
            var htmlBody = $"<div>";

            // Datum rechtsbündig
            htmlBody += $"<p style='text-align: right; color: #666; font-size: 11px;'>{DateTime.Now:dd.MM.yyyy}</p>";

            // Text (mit Markdown-Konvertierung)
            htmlBody += $"<p>{ConvertMarkdownToHtml(text)}</p>";

            // Ausfall-Info (modernes GroupBox-Style)
            var offeringDisplay = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;
            // The red box repeats the key facts independently of the templates: weekday, date,
            // display name with acronym, and time and room when known. For example, an offering
            // with an empty Name shows its acronym twice, once bold and once in brackets.
            htmlBody += $"<div style='background-color: #ffebee; border: 2px solid #d32f2f; border-radius: 8px; padding: 16px; margin: 20px 0;'>";
            htmlBody += $"<p style='margin: 0 0 8px 0;'><strong style='color: #d32f2f;'>Ausfall am {GetGermanDayName(cancellationDate)}, {cancellationDate:dd.MM.yyyy}</strong></p>";
            htmlBody += $"<p style='margin: 0;'>Angebot: <strong>{offeringDisplay}</strong> ({offering.Acronym})";
            // The time range comes from OfferingTimeResolver with the configured OfferingTimes,
            // and a blank result leaves the time line out.
            var effectiveTimeStr = Utils.OfferingTimeResolver.FormatEffectiveRange(offering, _configuration.OfferingTimes);
            if (!string.IsNullOrWhiteSpace(effectiveTimeStr))
            {
                htmlBody += $"<br/>Uhrzeit: {effectiveTimeStr} Uhr";
            }
            // The room is shown whenever it is set, independent of ShowOfferingRooms, which only
            // affects the offering lists in the parent letter.
            if (!string.IsNullOrEmpty(offering.Room))
            {
                htmlBody += $"<br/>Raum: {offering.Room}";
            }
            htmlBody += "</p>";
            htmlBody += "</div>";

            // Zusatzinformation (wenn vorhanden)
            if (!string.IsNullOrWhiteSpace(additionalInformation))
            {
                // The additional information gets its own box whether or not the template also
                // uses [Zusatzinfo], so it can appear twice in the mail.
                htmlBody += $"<div style='background-color: #e3f2fd; border: 2px solid #1976D2; border-radius: 8px; padding: 16px; margin: 20px 0;'>";
                htmlBody += $"<p style='margin: 0;'><strong>Zusatzinformation:</strong><br/>{ConvertMarkdownToHtml(additionalInformation)}</p>";
                htmlBody += $"</div>";
            }

            // Ending (mit Markdown-Konvertierung)
            if (!string.IsNullOrWhiteSpace(ending))
            {
                htmlBody += $"<p style='margin-top: 30px;'>{ConvertMarkdownToHtml(ending)}</p>";
            }

            htmlBody += "</div>";

            // Message erstellen
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(
                _configuration.SmtpFromName ?? "Ganztagsplaner",
                _configuration.SmtpFromEmail));

            // TEST-MODUS: Alle E-Mails an Test-Adresse umleiten
            if (_configuration.SmtpTestMode && !string.IsNullOrWhiteSpace(_configuration.SmtpBccEmail))
            {
                message.To.Add(new MailboxAddress("", _configuration.SmtpBccEmail));

                // Test-Hinweis in Subject und Body einfügen
                heading = "[TEST-MODUS] " + heading;

                // Original-Empfänger am Anfang des Body anzeigen
                var testHeader = $"<div style='background-color: #fff3cd; border: 2px solid #ffc107; padding: 10px; margin-bottom: 20px;'>" +
                                $"<strong>TEST-MODUS AKTIV</strong><br/>" +
                                $"Diese E-Mail wäre an <strong>{student.Email}</strong> gegangen.<br/>" +
                                $"Kind: {student.FirstName} {student.LastName}</div>";

                htmlBody = testHeader + htmlBody;
            }
            else
            {
                // LIVE-MODUS: Normaler Empfänger (kann semikolon-separiert mehrere enthalten)
                AddParentRecipients(message, student);
            }

            message.Subject = heading;

            // Body
            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = WrapInHtmlTemplate(htmlBody)
            };

            // There is no attachment in this path, so ToMessageBody yields a single HTML part.
            message.Body = bodyBuilder.ToMessageBody();

            await SendEmailAsync(message);

            _logger.LogInformation("Ausfall-Meldung für Angebot {Offering} am {Date} gesendet an {Email} für {Student}",
                offering.Acronym, cancellationDate.ToString("dd.MM.yyyy"),
                _configuration.SmtpTestMode ? _configuration.SmtpBccEmail : student.Email,
                student.FirstName + " " + student.LastName);
            return EmailResult.CreateSuccess(student.Email);
        }
        catch (Exception ex)
        {
            // The offering is non-null here because of the guard above, so its acronym can be
            // logged.
            _logger.LogError(ex, "Fehler beim Senden der Ausfall-Meldung für {Student} (Angebot {Offering})", student.FirstName + " " + student.LastName, offering.Acronym);
            return EmailResult.CreateError(student.Email, ex.Message);
        }
    }

    /// <summary>
    /// Sendet das Elterndokumente-PDF an einen Schüler.
    /// </summary>
    public async Task<EmailResult> SendPdfToParentAsync(Student student, string subject, string htmlBody, byte[] pdfAttachment, string pdfFileName)
    {
        if (student == null)
        {
            return EmailResult.CreateError("", "Kein Schüler angegeben");
        }

        if (string.IsNullOrWhiteSpace(student.Email))
        {
            return EmailResult.CreateError("", "Keine E-Mail-Adresse beim Schüler hinterlegt");
        }

        if (!IsValidEmail(student.Email))
        {
            return EmailResult.CreateError(student.Email, "Ungültige E-Mail-Adresse");
        }

        // Unlike the other letters, the PDF is mandatory here, and the check runs before any
        // template work.
        if (pdfAttachment == null || pdfAttachment.Length == 0)
        {
            return EmailResult.CreateError(student.Email, "Kein PDF-Anhang übergeben");
        }

        try
        {
            // Platzhalter ersetzen (wie im Elternbrief-Pfad)
            subject = ReplacePlaceholders(subject ?? "Elterndokumente", student);
            // The caller supplies ready HTML: placeholders are replaced, but no markdown
            // conversion and no wrapping div are applied, so plain line breaks are not turned into
            // <br/>.
            var content = htmlBody ?? "";
            content = ReplacePlaceholders(content, student);

            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(
                _configuration.SmtpFromName ?? "Ganztagsplaner",
                _configuration.SmtpFromEmail));

            // TEST-MODUS: Alle E-Mails an Test-Adresse umleiten
            if (_configuration.SmtpTestMode && !string.IsNullOrWhiteSpace(_configuration.SmtpBccEmail))
            {
                message.To.Add(new MailboxAddress("", _configuration.SmtpBccEmail));
                subject = "[TEST-MODUS] " + subject;

                var testHeader = $"<div style='background-color: #fff3cd; border: 2px solid #ffc107; padding: 10px; margin-bottom: 20px;'>" +
                                $"<strong>TEST-MODUS AKTIV</strong><br/>" +
                                $"Diese E-Mail wäre an <strong>{student.Email}</strong> gegangen.<br/>" +
                                $"Kind: {student.FirstName} {student.LastName}</div>";
                // The banner goes in front of the caller's HTML, as in the other letters.
                content = testHeader + content;
            }
            else
            {
                // LIVE-MODUS: Normaler Empfänger (kann semikolon-separiert mehrere enthalten)
                AddParentRecipients(message, student);
            }

            message.Subject = subject;

            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = WrapInHtmlTemplate(content)
            };
            // Here a blank file name also falls back, whereas the letters with an optional
            // attachment only replace null.
            var fileName = string.IsNullOrWhiteSpace(pdfFileName)
                ? $"Elterndokumente_{student.FirstName}_{student.LastName}.pdf"
                : pdfFileName;
            bodyBuilder.Attachments.Add(fileName, pdfAttachment, new MimeKit.ContentType("application", "pdf"));

            message.Body = bodyBuilder.ToMessageBody();

            await SendEmailAsync(message);

            _logger.LogInformation("Elterndokumente-PDF an {Email} für {Student} gesendet ({Size} Bytes)",
                _configuration.SmtpTestMode ? _configuration.SmtpBccEmail : student.Email,
                student.FirstName + " " + student.LastName, pdfAttachment.Length);
            return EmailResult.CreateSuccess(student.Email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Senden der Elterndokumente an {Student}", student.FirstName + " " + student.LastName);
            return EmailResult.CreateError(student.Email, ex.Message);
        }
    }

    /// <summary>
    /// Prüft ob SMTP konfiguriert ist.
    /// </summary>
    public bool IsConfigured()
    {
        // The send methods do not call this themselves; only TestSmtpConnectionAsync uses it as
        // its first check.
        return _configuration.IsSmtpConfigured;
    }

    /// <summary>
    /// Gibt die konfigurierte Absenderadresse zurück.
    /// </summary>
    public string GetFromEmail()
    {
        // The address is returned as stored, without checking whether SMTP is configured.
        return _configuration.SmtpFromEmail;
    }

    #region Private Methods

    /// <summary>
    /// Sendet eine E-Mail via SMTP.
    /// Der SSL/TLS-Modus wird über GetSecureSocketOptions ermittelt.
    /// </summary>
    private async Task SendEmailAsync(MimeMessage message)
    {
        // A new client is created per message: every mail connects, authenticates, sends and
        // disconnects, so nothing stays open between calls and concurrent calls use separate
        // connections.
        using var client = new SmtpClient();

        var secureSocketOptions = GetSecureSocketOptions();

        await client.ConnectAsync(
            _configuration.SmtpServer,
            _configuration.SmtpPort,
            secureSocketOptions);

        // The decrypted password is read from Configuration on every send.
        var password = _configuration.SmtpPasswordDecrypted;
        await client.AuthenticateAsync(_configuration.SmtpUsername, password);
        // Exceptions from any step propagate to the calling send method, which turns them into a
        // result, while using still disposes the client.
        await client.SendAsync(message);
        // Passing true sends QUIT so that the server ends the session in order.
        await client.DisconnectAsync(true);
    }

    /// <summary>
    /// Ersetzt Platzhalter im Text durch Schülerdaten.
    /// Unterstützt: [Vorname], [Nachname], {Vorname}, {Nachname}, [Schule]
    /// </summary>
    private string ReplacePlaceholders(string text, Student student, string? registrationCode = null, string? baseUrl = null, string? personalLink = null)
    {
        // Null or empty text is returned unchanged, so a null template stays null.
        if (string.IsNullOrEmpty(text))
            return text;

        // LicenceOwner serves as the school name; null becomes empty, which simply removes the
        // placeholder from the text.
        var schoolName = _configuration.LicenceOwner ?? "";

        // Geschweifte Klammern { }
        text = text.Replace("{Vorname}", student.FirstName ?? "");
        // string.Replace here is ordinal and case-sensitive, so {vorname} or [VORNAME] stay in the
        // text unchanged.
        text = text.Replace("{Nachname}", student.LastName ?? "");
        text = text.Replace("{Klasse}", student.SchoolClass?.Name ?? "");
        text = text.Replace("{Schule}", schoolName);
        // An explicit code wins. Otherwise the student's stored OnlineRegistrationCode is used,
        // which is what the parent letter and cancellation paths get because they pass no code.
        text = text.Replace("{Code}", registrationCode ?? student.OnlineRegistrationCode ?? "");
        // {Url} stands for the base page and {Link} and {AnmeldeLink} both for the personal link;
        // outside the online registration path all three become empty.
        text = text.Replace("{Url}", baseUrl ?? "");
        text = text.Replace("{Link}", personalLink ?? "");
        text = text.Replace("{AnmeldeLink}", personalLink ?? "");

        // Eckige Klammern [ ]
        text = text.Replace("[Vorname]", student.FirstName ?? "");
        // The square-bracket forms mirror the curly ones with the same values, so templates may
        // use either style.
        text = text.Replace("[Nachname]", student.LastName ?? "");
        text = text.Replace("[Klasse]", student.SchoolClass?.Name ?? "");
        text = text.Replace("[Schule]", schoolName);
        text = text.Replace("[Code]", registrationCode ?? student.OnlineRegistrationCode ?? "");
        text = text.Replace("[Url]", baseUrl ?? "");
        text = text.Replace("[Link]", personalLink ?? "");
        text = text.Replace("[AnmeldeLink]", personalLink ?? "");

        return text;
    }

    /// <summary>
    /// Baut die Betreffzeile der Online-Registrierungs-Mail und stellt sicher,
    /// dass sie den Schulnamen (LicenceOwner) enthält.
    /// </summary>
    private string BuildOnlineRegistrationSubject(Student student, string registrationCode, string baseUrl, string personalLink)
    {
        // The default subject ends with the {Schule} anchor, which ReplacePlaceholders fills
        // before EnsureSchoolInSubject checks the result.
        var configuredSubject = _configuration.OnlineRegistrationLetterHeading ?? "Online-Anmeldung Ganztagsangebot – {Schule}";
        var subject = ReplacePlaceholders(configuredSubject, student, registrationCode, baseUrl, personalLink);
        // Example: LicenceOwner "Schule Nord" with a configured subject "Anmeldung" that has no
        // placeholder gives "Anmeldung – Schule Nord". With the default subject the name is
        // already present, so the subject stays as built.
        return EnsureSchoolInSubject(subject, _configuration.LicenceOwner);
    }

    /// <summary>
    /// Hängt den Schulnamen sichtbar ans Betreff an, falls er noch nicht enthalten ist.
    /// Idempotent: ist der Name bereits enthalten (egal ob durch den {Schule}-Platzhalter
    /// oder bereits im konfigurierten Betreff), wird er nicht doppelt eingefügt.
    /// Enthält das Betreff noch einen Rest des {Schule}-Anker-Trenners (weil der
    /// Platzhalter nicht auflösbar war), wird dieser entfernt.
    /// </summary>
    internal static string EnsureSchoolInSubject(string? subject, string? schoolName)
    {
        // Without a school name there is nothing to add, and a null subject becomes an empty
        // string.
        if (string.IsNullOrWhiteSpace(schoolName))
        {
            return subject ?? "";
        }

        // The name is trimmed so that spaces around the configured value neither defeat the
        // containment check nor end up in the subject.
        schoolName = schoolName.Trim();

        if (string.IsNullOrWhiteSpace(subject))
        {
            // A blank subject becomes just the school name.
            return schoolName;
        }

        // Containment is checked case-insensitively, so "SCHULE NORD" inside the subject counts as
        // present, and a second call returns the subject unchanged.
        if (subject.IndexOf(schoolName, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return subject;
        }

        // {Schule}-Anker mitsamt angrenzendem Trennzeichen entfernen
        var subjectWithoutAnchor = subject
            .Replace(" – {Schule}", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" - {Schule}", "", StringComparison.OrdinalIgnoreCase)
            .Replace("{Schule}", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" – [Schule]", "", StringComparison.OrdinalIgnoreCase)
            .Replace("[Schule]", "", StringComparison.OrdinalIgnoreCase)
            .Trim(' ', '–', '-', '—');

        // Example: "Anmeldung - {Schule}" with "Schule Nord" loses " - {Schule}" and gives
        // "Anmeldung – Schule Nord". A subject that is only "{Schule}" strips to empty and yields
        // just the name. The final Trim also removes dashes left at either end.
        return string.IsNullOrWhiteSpace(subjectWithoutAnchor)
            ? $"{schoolName}"
            : $"{subjectWithoutAnchor} – {schoolName}";
    }

    /// <summary>
    /// Normalisiert die Basis-URL: leer/whitespace wird zu null, sonst Whitespace
    /// getrimmt und ein abschließendes "/" erzwungen.
    /// </summary>
    internal static string? NormalizeBaseUrl(string? baseUrl)
    {
        // Blank input returns null so that the caller's ?? falls through to
        // DeriveBaseUrlFromPersonalLink.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        baseUrl = baseUrl.Trim();
        // Example: " host/app " becomes "host/app/", while "host/app/" is kept as is; no scheme is
        // added and the string is never parsed as a URI.
        return baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
    }

    /// <summary>
    /// Leitet die Basis-URL (Scheme + Host + Port) aus einer persönlichen Anmelde-URL ab.
    /// Liefert null wenn keine gültige absolute URL vorliegt.
    /// </summary>
    internal static string? DeriveBaseUrlFromPersonalLink(string? personalLink)
    {
        // A blank link returns null without attempting to parse it.
        if (string.IsNullOrWhiteSpace(personalLink))
        {
            return null;
        }

        try
        {
            // The Uri constructor throws for relative or malformed strings, and the catch below
            // maps that to null.
            var uri = new Uri(personalLink);
            // Authority holds the host and, only when it differs from the scheme's default, the
            // port. Path, query and fragment are dropped and a slash is appended, which matches
            // the form NormalizeBaseUrl produces.
            return $"{uri.Scheme}://{uri.Authority}/";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Baut den HTML-Block mit allen Zugangswegen (QR-Code, Anmeldeseite-Link,
    /// Code, persönlicher Direktlink) für die Elternbrief-Mail zur Online-Registrierung.
    /// Der persönliche Direktlink ist ein eigener klickbarer Anker und ergänzt den QR-Code.
    /// </summary>
    internal static string BuildOnlineAccessHtmlBlock(string registrationCode, string? baseUrl, string? personalLink, string? qrCodeBase64)
    {
        // The block is one bordered box holding a one-row table: an optional QR column on the left
        // and a column with the text entries on the right.
        var sb = new StringBuilder();
        sb.Append("<div style='background-color: #f8f9fa; border: 2px solid #1976D2; border-radius: 8px; padding: 20px; margin: 20px 0;'>");
        sb.Append("<table style='width: 100%; border-collapse: collapse;'><tr>");

        // QR-Code (optional)
        if (!string.IsNullOrWhiteSpace(qrCodeBase64))
        {
            // The QR cell is written only when image data is present; without it the text column
            // fills the whole row.
            sb.Append("<td style='width: 200px; text-align: center; vertical-align: top; padding-right: 20px;'>");
            sb.Append("<div style='background-color: white; padding: 10px; border-radius: 8px; display: inline-block;'>");
            // The base64 string is embedded as a PNG data URI inside the HTML, so the image
            // travels in the body rather than as an attachment.
            sb.Append($"<img src='data:image/png;base64,{qrCodeBase64}' alt='QR-Code' style='width: 180px; height: 180px; display: block;'/>");
            sb.Append("</div>");
            sb.Append("<p style='margin-top: 10px; font-size: 12px; color: #666;'><strong>Option 1:</strong> QR-Code scannen</p>");
            sb.Append("</td>");
        }

        // This cell is always written, because the code is always shown.
        sb.Append("<td style='vertical-align: top;'>");

        // Basis-URL (Anmeldeseite)
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            // The URL is encoded once and used both as the href and as the visible text.
            var baseUrlEncoded = System.Net.WebUtility.HtmlEncode(baseUrl);
            sb.Append("<p style='margin: 0 0 12px 0;'><strong>Anmeldeseite:</strong><br/>");
            sb.Append($"<a href='{baseUrlEncoded}' style='color: #1976D2; font-size: 14px; word-break: break-all;'>{baseUrlEncoded}</a></p>");
        }

        // Code
        sb.Append("<p style='margin: 0 0 8px 0;'><strong style='font-size: 16px;'>Ihr persönlicher Anmelde-Code:</strong></p>");
        // A null code renders an empty box, and the code is HTML-encoded like the other inserted
        // values.
        sb.Append($"<p style='margin: 0 0 16px 0;'><code style='font-size: 22px; background-color: #fff; padding: 10px 15px; border-radius: 4px; border: 2px dashed #1976D2; display: inline-block; font-weight: bold; letter-spacing: 2px;'>{System.Net.WebUtility.HtmlEncode(registrationCode ?? "")}</code></p>");

        // Persönlicher Direktlink (eigener klickbarer Anker, ergänzt den QR-Code)
        if (!string.IsNullOrWhiteSpace(personalLink))
        {
            // The lead-in reads "Option 2" only when the QR column labelled "Option 1" exists, so
            // the numbering always matches what is shown.
            var linkLeadIn = string.IsNullOrWhiteSpace(qrCodeBase64)
                ? "Direkt zur Anmeldung (Code bereits eingetragen):"
                : "Option 2: Direktlink (Code bereits eingetragen):";
            var personalLinkEncoded = System.Net.WebUtility.HtmlEncode(personalLink);
            sb.Append($"<p style='margin: 0 0 6px 0;'><strong style='font-size: 14px;'>{linkLeadIn}</strong></p>");
            sb.Append($"<p style='margin: 0;'><a href='{personalLinkEncoded}' style='color: #1976D2; font-size: 14px; word-break: break-all;'>{personalLinkEncoded}</a></p>");
        }

        // This closes the cell, row, table and box opened at the start, whichever optional parts
        // were written.
        sb.Append("</td></tr></table></div>");
        return sb.ToString();
    }

    /// <summary>
    /// Ersetzt Platzhalter für Ausfall-Meldungen (inkl. [Angebot], [Datum], [Tag], Zeit und Zusatzinformation).
    /// </summary>
    private string ReplaceCancellationPlaceholders(string text, Student student, Offering offering, DateTime cancellationDate, string? additionalInformation)
    {
        // Null or empty text returns unchanged, as in ReplacePlaceholders.
        if (string.IsNullOrEmpty(text))
            return text;

        // Schüler-Platzhalter zuerst ersetzen
        text = ReplacePlaceholders(text, student);

        // Ausfall-Platzhalter
        var offeringDisplay = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;
        // This uses the same resolver as the red info box, so [Uhrzeit] and the box show the same
        // range.
        var timeStr = Utils.OfferingTimeResolver.FormatEffectiveRange(offering, _configuration.OfferingTimes);

        // The cancellation placeholders exist only in square brackets, so curly forms such as
        // {Angebot} remain in the text.
        text = text.Replace("[Angebot]", offeringDisplay ?? "");
        text = text.Replace("[Kürzel]", offering.Acronym ?? "");
        // Example: a cancellation date that falls on a Friday yields "Freitag", whatever the
        // machine's culture.
        text = text.Replace("[Tag]", GetGermanDayName(cancellationDate));
        // The dots are literal characters in this custom format, so the date looks the same under
        // any current culture.
        text = text.Replace("[Datum]", cancellationDate.ToString("dd.MM.yyyy"));
        text = text.Replace("[Uhrzeit]", timeStr);
        // Null additional information removes the placeholder.
        text = text.Replace("[Zusatzinfo]", additionalInformation ?? "");

        return text;
    }

    /// <summary>
    /// Gibt den deutschen Wochentag für ein bestimmtes Datum zurück.
    /// </summary>
    private static string GetGermanDayName(DateTime date)
    {
        // A fixed de-DE culture keeps the weekday names German on machines set to other cultures.
        return date.ToString("dddd", new System.Globalization.CultureInfo("de-DE"));
    }

    /// <summary>
    /// Konvertiert Markdown-Syntax in HTML.
    /// Unterstützt: **Bold** → <strong>, *Italic* → <em>
    /// </summary>
    private string ConvertMarkdownToHtml(string markdown)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(markdown))
            return markdown;

        // **Bold** → <strong>
        markdown = System.Text.RegularExpressions.Regex.Replace(
            markdown,
            @"\*\*(.+?)\*\*",
            "<strong>$1</strong>");

        // *Italic* → <em> (aber nicht wenn es Teil von **Bold** ist)
        markdown = System.Text.RegularExpressions.Regex.Replace(
            markdown,
            @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)",
            "<em>$1</em>");

        // Zeilenumbrüche
        markdown = markdown.Replace("\n", "<br/>");

        // Example trace: "Hallo **Team**,\n*bitte* lesen" becomes "Hallo
        // <strong>Team</strong>,<br/><em>bitte</em> lesen". Bold runs first, so its asterisks are
        // gone before the italic pattern. Because '.' does not match a newline, a marker pair
        // split across lines stays as literal asterisks.
        return markdown;
    }

    /// <summary>
    /// Generiert HTML für die Angebotsliste des Schülers.
    /// </summary>
    private string GenerateOfferingsHtml(Student student)
    {
        // A null and an empty participation collection both produce the same notice.
        if (student.Participations == null || !student.Participations.Any())
        {
            return "<p style='font-style: italic;'>Keine Ganztagsangebote gebucht.</p>";
        }

        // Only Monday to Friday are collected, and participations without an Offering are dropped
        // here, which the later ! dereferences rely on. Days without bookings are removed, so
        // columns or sections exist only for booked days. The per-day sequences are deferred LINQ
        // queries and are evaluated again each time they are enumerated.
        var activeDays = new List<(string DayName, Day DayEnum, IEnumerable<Participation> Participations)>
        {
            ("Montag", Day.MONDAY, student.Participations.Where(p => p.Offering != null && p.Offering.Day == Day.MONDAY)),
            ("Dienstag", Day.TUESDAY, student.Participations.Where(p => p.Offering != null && p.Offering.Day == Day.TUESDAY)),
            ("Mittwoch", Day.WEDNESDAY, student.Participations.Where(p => p.Offering != null && p.Offering.Day == Day.WEDNESDAY)),
            ("Donnerstag", Day.THURSDAY, student.Participations.Where(p => p.Offering != null && p.Offering.Day == Day.THURSDAY)),
            ("Freitag", Day.FRIDAY, student.Participations.Where(p => p.Offering != null && p.Offering.Day == Day.FRIDAY))
        }.Where(d => d.Participations.Any()).ToList();

        // Reached when every participation lacks an Offering or none of the offerings falls on one
        // of the five days, giving the same notice as an empty collection.
        if (!activeDays.Any())
        {
            return "<p style='font-style: italic;'>Keine Ganztagsangebote gebucht.</p>";
        }

        // Tabellen-Format (Mo | Di | Mi | Do | Fr nebeneinander) oder Listen-Format
        if (_configuration.UseTableFormatInLetter)
        {
            // UseTableFormatInLetter chooses between the time-aligned table and the compact list,
            // and both receive the same filtered days.
            return GenerateOfferingsHtmlAsTable(activeDays);
        }
        else
        {
            return GenerateOfferingsHtmlAsList(activeDays);
        }
    }

    /// <summary>
    /// Generiert HTML für die Angebotsliste als Tabelle mit zeitlich ausgerichteten Zeilen.
    /// </summary>
    private string GenerateOfferingsHtmlAsTable(List<(string DayName, Day DayEnum, IEnumerable<Participation> Participations)> activeDays)
    {
        // The table gets one column per booked day, in Monday-to-Friday order as given by
        // activeDays.
        var html = "<table style='width: 100%; border-collapse: collapse; margin: 20px 0; border: 1px solid #333;'>";

        // Header-Zeile mit Wochentagen
        html += "<thead><tr style='background-color: #f0f0f0;'>";
        foreach (var day in activeDays)
        {
            html += $"<th style='padding: 10px; text-align: center; border: 1px solid #333; font-weight: bold;'>{day.DayName.ToUpper()}</th>";
        }
        html += "</tr></thead>";

        // Körper-Zeilen: eine Zeile je Zeit-Slot der gebuchten Angebote
        html += "<tbody>";
        // The offerings of all days are pooled so that BuildTimeSlots derives one set of rows
        // shared by every column; the ! operators only silence nullability, since nulls were
        // filtered earlier.
        var participatedOfferings = activeDays.SelectMany(d => d.Participations.Select(p => p.Offering)).Where(o => o != null)!;
        // Rows follow the slots in the order returned here, and each cell then takes the offerings
        // that BelongsToSlot assigns to that slot.
        var timeSlots = WeeklyOfferingsTimeAlignment.BuildTimeSlots(participatedOfferings!, _configuration.OfferingTimes);

        foreach (var timeSlot in timeSlots)
        {
            html += "<tr>";
            foreach (var day in activeDays)
            {
                // Within a cell the offerings are sorted by Name, or by Acronym when Name is null.
                var slotOfferings = day.Participations
                    .Select(p => p.Offering!)
                    .Where(o => WeeklyOfferingsTimeAlignment.BelongsToSlot(o, timeSlot, _configuration.OfferingTimes))
                    .OrderBy(o => o.Name ?? o.Acronym)
                    .ToList();

                html += $"<td style='padding: 8px; border: 1px solid #333; vertical-align: top;'>";

                if (slotOfferings.Any())
                {
                    for (int i = 0; i < slotOfferings.Count; i++)
                    {
                        var offering = slotOfferings[i];

                        // Divider vor weiteren Angeboten
                        if (i > 0)
                        {
                            // Two line breaks separate several offerings in the same day and slot.
                            html += "<br/><br/>";
                        }

                        // An empty or null Name falls back to the acronym for display.
                        var offeringDisplay = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;
                        html += $"<strong>{offeringDisplay}</strong>";

                        // Zeitangabe (wenn aktiviert)
                        var timeStr = Utils.OfferingTimeResolver.FormatEffectiveRange(offering, _configuration.OfferingTimes);
                        // Time and room lines depend on ShowOfferingTimes and ShowOfferingRooms
                        // here, while the cancellation notice ignores these flags.
                        if (_configuration.ShowOfferingTimes && !string.IsNullOrWhiteSpace(timeStr))
                        {
                            html += $"<br/><span style='font-size: 11px; color: #1976D2;'>{timeStr}</span>";
                        }

                        // Raum (wenn aktiviert)
                        if (_configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
                        {
                            html += $"<br/><span style='font-size: 11px; color: #666;'>({offering.Room})</span>";
                        }
                    }
                }
                else
                {
                    // A non-breaking space keeps empty cells from collapsing, so the grid borders
                    // stay visible.
                    html += "&nbsp;";
                }

                html += "</td>";
            }
            html += "</tr>";
        }

        html += "</tbody></table>";
        return html;
    }

    /// <summary>
    /// Generiert HTML für die Angebotsliste als Liste (kompakteres Format).
    /// </summary>
    private string GenerateOfferingsHtmlAsList(List<(string DayName, Day DayEnum, IEnumerable<Participation> Participations)> activeDays)
    {
        // The list keeps each day's participations in stored order, unlike the table, which sorts
        // by name.
        var html = "<div style='margin: 20px 0;'>";

        foreach (var day in activeDays)
        {
            html += $"<p><strong>{day.DayName}</strong></p>";
            html += "<ul style='margin-top: 5px; margin-bottom: 15px;'>";

            foreach (var participation in day.Participations)
            {
                // The Offering is non-null because GenerateOfferingsHtml filtered out
                // participations without one.
                var offering = participation.Offering!;
                var offeringDisplay = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;

                // The list item stays open until time and room have been appended on the same
                // line.
                html += $"<li>{offeringDisplay}";

                // Zeitangabe (wenn aktiviert)
                var timeStr = Utils.OfferingTimeResolver.FormatEffectiveRange(offering, _configuration.OfferingTimes);
                if (_configuration.ShowOfferingTimes && !string.IsNullOrWhiteSpace(timeStr))
                {
                    html += $" <span style='color: #1976D2;'>({timeStr})</span>";
                }

                // Raum (wenn aktiviert)
                if (_configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
                {
                    html += $" <span style='color: #666;'>- {offering.Room}</span>";
                }

                html += "</li>";
            }

            html += "</ul>";
        }

        html += "</div>";
        return html;
    }

    /// <summary>
    /// Verpackt den Inhalt in ein modernes HTML5-Template.
    /// </summary>
    private string WrapInHtmlTemplate(string content)
    {
        // Every mail gets the same frame, and the footer carries its own send timestamp, so the
        // parent letters show a date at the top and a date and time at the bottom. The content is
        // inserted verbatim, so it must already be HTML.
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
    /// Fügt die Sorgeberechtigten-Empfänger hinzu.
    /// Der <see cref="Student.Email"/>-Wert kann mehrere Adressen enthalten,
    /// die per ';' getrennt sind.
    /// Ungültige Adressen werden übersprungen, ist keine gültige Adresse im
    /// Feld, kommt nichts ins To-Feld.
    /// </summary>
    private static void AddParentRecipients(MimeMessage message, Student student)
    {
        // All addresses share the child's full name as display name; a missing first or last name
        // leaves a stray space in it.
        var name = student.FirstName + " " + student.LastName;
        // Each address that ParseValid yields from the field becomes a separate To recipient, so
        // every guardian can see the others' addresses.
        foreach (var address in GTP.Helpers.ParentEmailHelper.ParseValid(student.Email))
        {
            message.To.Add(new MailboxAddress(name, address));
        }
    }

    /// <summary>
    /// Entscheidet, ob <see cref="Student.Email"/> (ggf. semikolon-separiert
    /// mehrere Adressen) mindestens eine gültige Adresse enthält.
    /// </summary>
    private bool IsValidEmail(string email)
    {
        // This uses no instance state and only forwards to HasAnyValid.
        return GTP.Helpers.ParentEmailHelper.HasAnyValid(email);
    }

    #endregion
}
