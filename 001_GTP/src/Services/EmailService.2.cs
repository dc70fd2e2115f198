/*
 * Builds HTML e-mails and sends them over SMTP with MailKit. It covers a connection test, a plain
 * test message, a parents' letter listing a student's booked offerings, and an online registration
 * letter with code, link and optional QR image. The send methods first check the address with
 * IsValidEmail. They then build the body from configuration texts run through ReplacePlaceholders
 * and ConvertMarkdownToHtml, wrap it with WrapInHtmlTemplate and pass the MimeMessage to
 * SendEmailAsync, which opens a new connection per message in the mode chosen by
 * GetSecureSocketOptions. The send and test methods catch failures and return them as a result
 * tuple or EmailResult instead of throwing.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using System.Text.RegularExpressions;

namespace GTP.Services;

/// <summary>
/// Service für E-Mail-Versand
/// </summary>
public class EmailService : IEmailService
{
    /// <summary>
    /// Read on every call rather than copied, so SMTP settings, letter texts and display flags
    /// changed on this object apply to the next message.
    /// </summary>
    private readonly Configuration _configuration;
    private readonly ILogger<EmailService> _logger;

    /// <summary>
    /// Both dependencies are required. A null argument throws ArgumentNullException here, and the
    /// readonly fields then stay non-null for the object's lifetime.
    /// </summary>
    public EmailService(Configuration configuration, ILogger<EmailService> logger)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Checks connectivity and credentials without sending anything: it connects in the mode from
    /// GetSecureSocketOptions, authenticates, then disconnects. It returns (false, reason) when
    /// IsConfigured fails or any step throws, so exceptions do not reach the caller.
    /// </summary>
    public async Task<(bool Success, string Message)> TestSmtpConnectionAsync()
    {
        if (!IsConfigured())
        {
            return (false, "SMTP ist nicht vollständig konfiguriert. Bitte überprüfen Sie die Einstellungen.");
        }

        try
        {
            // The using declaration disposes the client when the try block is left, also when
            // ConnectAsync or AuthenticateAsync throws.
            using var client = new SmtpClient();

            var secureOptions = GetSecureSocketOptions();
            _logger.LogInformation("Verbinde mit {Server}:{Port} mit {SecureOptions}",
                _configuration.SmtpServer, _configuration.SmtpPort, secureOptions);

            await client.ConnectAsync(_configuration.SmtpServer, _configuration.SmtpPort, secureOptions);

            // The decrypted password is fetched only here, right before authentication, and held
            // only in this local.
            var password = _configuration.SmtpPasswordDecrypted;
            await client.AuthenticateAsync(_configuration.SmtpUsername, password);
            // Passing true sends QUIT so the server ends the session cleanly; the test never sends
            // a message.
            await client.DisconnectAsync(true);

            _logger.LogInformation("SMTP-Verbindungstest erfolgreich");
            return (true, "Verbindung erfolgreich hergestellt und authentifiziert!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SMTP-Verbindungstest fehlgeschlagen");
            // The exception text goes back to the caller as part of the message shown to the user.
            var message = ex.Message;

            // Only SMTP protocol errors get the extra hint. Its port and SSL pairs match the
            // choices in GetSecureSocketOptions, for example port 587 with SmtpUseSsl on yields
            // StartTls.
            if (ex is MailKit.Net.Smtp.SmtpProtocolException)
            {
                message += "\n\nHinweis: Bitte prüfen Sie:\n" +
                          "- Port 465: SSL/TLS aktivieren\n" +
                          "- Port 587: SSL/TLS aktivieren (STARTTLS)\n" +
                          "- Port 25: SSL/TLS deaktivieren";
            }

            return (false, $"Verbindung fehlgeschlagen: {message}");
        }
    }

    /// <summary>
    /// Ermittelt die passende SecureSocketOptions basierend auf Port und SSL-Konfiguration
    /// WICHTIG: Nur EIN Verbindungsversuch wird gemacht!
    /// </summary>
    private SecureSocketOptions GetSecureSocketOptions()
    {
        // Port 465: Implicit SSL/TLS (SSL/TLS direkt beim Verbindungsaufbau)
        if (_configuration.SmtpPort == 465)
        {
            // Port 465 always uses implicit TLS, even when SmtpUseSsl is off, because this check
            // comes before the SSL flag is looked at.
            return SecureSocketOptions.SslOnConnect;
        }

        // Port 587: STARTTLS (verschlüsselte Verbindung nach Verbindungsaufbau)
        if (_configuration.SmtpPort == 587 && _configuration.SmtpUseSsl)
        {
            // With StartTls, MailKit upgrades after the server greeting and fails if the server
            // does not offer STARTTLS. No second attempt with another mode is made.
            return SecureSocketOptions.StartTls;
        }

        // SSL deaktiviert: unverschlüsselte Verbindung
        if (!_configuration.SmtpUseSsl)
        {
            // Reached for every port except 465 when SmtpUseSsl is off, so port 587 or 25 without
            // SSL connects in plain text. Any other port with SSL on, for example 2525, falls
            // through to StartTls below, the same result as the port 587 case.
            return SecureSocketOptions.None;
        }

        // Für andere Ports oder Fallback
        return SecureSocketOptions.StartTls;
    }

    /// <summary>
    /// Sends a fixed test message directly to recipientEmail. Unlike the letter methods it does not
    /// look at SmtpTestMode, so the redirect to SmtpBccEmail does not apply here.
    /// </summary>
    public async Task<(bool Success, string Message)> SendTestEmailAsync(string recipientEmail)
    {
        if (string.IsNullOrWhiteSpace(recipientEmail))
        {
            return (false, "Keine Empfänger-Adresse angegeben.");
        }

        // Rejects anything MailAddress would rewrite (see IsValidEmail) before any SMTP work is
        // done.
        if (!IsValidEmail(recipientEmail))
        {
            return (false, "Ungültige E-Mail-Adresse.");
        }

        try
        {
            var message = new MimeMessage();
            // The sender display name falls back to the program name only when SmtpFromName is
            // null; an empty string is kept as it is.
            message.From.Add(new MailboxAddress(
                _configuration.SmtpFromName ?? "Ganztagsplaner",
                _configuration.SmtpFromEmail));
            // An empty display name, so only the address itself is used for the recipient.
            message.To.Add(new MailboxAddress("", recipientEmail));
            message.Subject = "[TEST] E-Mail-Konfiguration Ganztagsplaner";

            // The timestamp comes from DateTime.Now, the local time of the sending machine.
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

            // Exceptions from connect, authentication or send land in the catch below and become a
            // (false, message) result.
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
    /// Builds the parents' letter for one student: a date line, an optional text, the offerings per
    /// weekday and an optional ending. The heading becomes the subject, and an optional PDF is
    /// attached. On success the returned EmailResult names student.Email as recipient, also when
    /// test mode delivered the message to SmtpBccEmail instead.
    /// </summary>
    public async Task<EmailResult> SendParentLetterAsync(
        Student student,
        byte[]? pdfAttachment = null,
        string? pdfFileName = null)
    {
        // A missing student or a missing address returns an error with an empty recipient, since
        // there is no address to report. An invalid address is reported as given.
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
            // Placeholders are replaced first, so the Markdown step below sees the substituted
            // values. The heading gets no Markdown step because it becomes the subject line.
            var letterHeading = ReplacePlaceholders(
                _configuration.LetterToParentsHeading ?? "Information Ganztagsangebot",
                student);
            // Null texts become empty strings and are then skipped by the IsNullOrWhiteSpace
            // checks below, so no empty paragraph is written.
            var letterText = ReplacePlaceholders(
                _configuration.LetterToParentsText ?? "",
                student);
            var letterEnding = ReplacePlaceholders(
                _configuration.LetterToParentsEnding ?? "",
                student);

            _logger.LogDebug("E-Mail-Elternbrief für {Student}: Heading={Heading}",
                student.FirstName + " " + student.LastName, letterHeading);

            string htmlContent = "<div>";

            // A date line at the top right of the letter, in day.month.year format from the local
            // clock.
            htmlContent += $"<p style='text-align: right; color: #666; font-size: 11px;'>{DateTime.Now:dd.MM.yyyy}</p>";

            if (!string.IsNullOrWhiteSpace(letterText))
            {
                letterText = ConvertMarkdownToHtml(letterText);
                htmlContent += "<p>" + letterText + "</p>";
            }

            // GenerateOfferingsHtml always returns some HTML: either the table or list of booked
            // offerings, or a notice that nothing is booked.
            string offeringsHtml = GenerateOfferingsHtml(student);
            htmlContent += offeringsHtml;

            _logger.LogDebug("Angebotsliste generiert, {Count} Participations", student.Participations?.Count ?? 0);

            if (!string.IsNullOrWhiteSpace(letterEnding))
            {
                letterEnding = ConvertMarkdownToHtml(letterEnding);
                htmlContent += "<p style='margin-top: 30px;'>" + letterEnding + "</p>";
            }

            htmlContent += "</div>";

            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(
                _configuration.SmtpFromName ?? "Ganztagsplaner",
                _configuration.SmtpFromEmail));

            // The redirect only happens when test mode is on and SmtpBccEmail is set. With test
            // mode on but no such address, the letter goes to the real recipient. The redirected
            // copy gets a yellow banner naming the intended address and child, and the subject
            // gets a prefix.
            if (_configuration.SmtpTestMode && !string.IsNullOrWhiteSpace(_configuration.SmtpBccEmail))
            {
                message.To.Add(new MailboxAddress("", _configuration.SmtpBccEmail));
                letterHeading = "[TEST-MODUS] " + letterHeading;
                htmlContent = $"<div style='background-color: #fff3cd; border: 2px solid #ffc107; padding: 10px; margin-bottom: 20px;'>" +
                             $"<strong>TEST-MODUS AKTIV</strong><br/>" +
                             $"Diese E-Mail wäre an <strong>{student.Email}</strong> gegangen.<br/>" +
                             $"Kind: {student.FirstName} {student.LastName}</div>" + htmlContent;
            }
            else
            {
                // The student's full name is used as the display name for the stored address.
                message.To.Add(new MailboxAddress(
                    student.FirstName + " " + student.LastName,
                    student.Email));
            }

            message.Subject = letterHeading;

            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = WrapInHtmlTemplate(htmlContent)
            };

            // An attachment is added only for a non-empty byte array; null or zero length sends
            // the letter without one. Without pdfFileName the file name is built from the
            // student's first and last names.
            if (pdfAttachment != null && pdfAttachment.Length > 0)
            {
                string attachmentName = pdfFileName ?? $"Elternbrief_{student.FirstName}_{student.LastName}.pdf";
                bodyBuilder.Attachments.Add(attachmentName, pdfAttachment, new ContentType("application", "pdf"));
                _logger.LogInformation("PDF-Elternbrief als Attachment hinzugefügt: {FileName}, Größe: {Size} bytes",
                    attachmentName, pdfAttachment.Length);
            }

            message.Body = bodyBuilder.ToMessageBody();

            // Any SMTP failure propagates from SendEmailAsync to the catch below, which turns it
            // into an error result carrying the exception message.
            await SendEmailAsync(message);

            _logger.LogInformation("Elternbrief-E-Mail gesendet an {Email} für {Student}",
                _configuration.SmtpTestMode ? _configuration.SmtpBccEmail : student.Email,
                student.FirstName + " " + student.LastName);

            return EmailResult.CreateSuccess(student.Email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Senden der Elternbrief-E-Mail für {Student}",
                student.FirstName + " " + student.LastName);
            return EmailResult.CreateError(student.Email, ex.Message);
        }
    }

    /// <summary>
    /// Builds the online registration e-mail from optional intro and main texts, a boxed block with
    /// the registration code and link, an optional deadline and an optional closing text. The box
    /// also shows a QR image when one is given. The test-mode redirect, attachment handling and
    /// error results work as in SendParentLetterAsync.
    /// </summary>
    public async Task<EmailResult> SendOnlineRegistrationAsync(
        Student student,
        string registrationCode,
        string registrationUrl,
        byte[]? pdfAttachment = null,
        string? pdfFileName = null,
        string? qrCodeBase64 = null)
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

        try
        {
            string subject = _configuration.OnlineRegistrationLetterHeading ?? "Online-Anmeldung Ganztagsangebot";
            subject = ReplacePlaceholders(subject, student);

            string htmlContent = "<div>";

            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterIntroText))
            {
                string introText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterIntroText, student);
                introText = ConvertMarkdownToHtml(introText);
                htmlContent += "<p>" + introText + "</p>";
            }

            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterMainText))
            {
                string mainText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterMainText, student);
                mainText = ConvertMarkdownToHtml(mainText);
                htmlContent += "<p>" + mainText + "</p>";
            }

            htmlContent += "<div style='background-color: #f8f9fa; border: 2px solid #1976D2; border-radius: 8px; padding: 20px; margin: 20px 0;'>";
            htmlContent += "<table style='width: 100%; border-collapse: collapse;'><tr>";

            // The QR cell is written only for a non-empty qrCodeBase64. The value goes after a PNG
            // data URI prefix, so the caller passes bare base64 PNG data.
            if (!string.IsNullOrWhiteSpace(qrCodeBase64))
            {
                htmlContent += "<td style='width: 200px; text-align: center; vertical-align: middle; padding-right: 20px;'>";
                htmlContent += "<div style='background-color: white; padding: 10px; border-radius: 8px; display: inline-block;'>";
                htmlContent += $"<img src='data:image/png;base64,{qrCodeBase64}' alt='QR-Code' style='width: 180px; height: 180px; display: block;'/>";
                htmlContent += "</div>";
                htmlContent += "<p style='margin-top: 10px; font-size: 12px; color: #666;'><strong>Option 1:</strong> QR-Code scannen</p>";
                htmlContent += "</td>";
            }

            htmlContent += "<td style='vertical-align: middle;'>";
            htmlContent += "<p style='margin: 0 0 15px 0;'><strong style='font-size: 16px;'>Ihr persönlicher Anmeldecode:</strong></p>";
            htmlContent += $"<p style='margin: 0 0 20px 0;'><code style='font-size: 24px; background-color: #fff; padding: 10px 15px; border-radius: 4px; border: 2px dashed #1976D2; display: inline-block; font-weight: bold; letter-spacing: 2px;'>{registrationCode}</code></p>";
            // The link label depends on the QR cell. With a QR image the link is offered as the
            // second option; without one it is the only way shown.
            htmlContent += $"<p style='margin: 0 0 8px 0;'><strong style='font-size: 14px;'>{(string.IsNullOrWhiteSpace(qrCodeBase64) ? "Zur Online-Anmeldung:" : "Option 2: Link verwenden:")}</strong></p>";
            htmlContent += $"<p style='margin: 0;'><a href='{registrationUrl}' style='color: #1976D2; font-size: 14px; word-break: break-all;'>{registrationUrl}</a></p>";
            htmlContent += "</td>";
            htmlContent += "</tr></table>";
            htmlContent += "</div>";

            // The deadline line appears only when OnlineSelectionDeadline has a value, formatted
            // with hours and minutes.
            if (_configuration.OnlineSelectionDeadline.HasValue)
            {
                htmlContent += $"<p style='color: #d32f2f;'><strong>Anmeldefrist:</strong> {_configuration.OnlineSelectionDeadline.Value:dd.MM.yyyy HH:mm} Uhr</p>";
            }

            if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterClosingText))
            {
                string closingText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterClosingText, student);
                closingText = ConvertMarkdownToHtml(closingText);
                htmlContent += "<p>" + closingText + "</p>";
            }

            htmlContent += "</div>";

            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(
                _configuration.SmtpFromName ?? "Ganztagsplaner",
                _configuration.SmtpFromEmail));

            if (_configuration.SmtpTestMode && !string.IsNullOrWhiteSpace(_configuration.SmtpBccEmail))
            {
                message.To.Add(new MailboxAddress("", _configuration.SmtpBccEmail));
                subject = "[TEST-MODUS] " + subject;
                htmlContent = $"<div style='background-color: #fff3cd; border: 2px solid #ffc107; padding: 10px; margin-bottom: 20px;'>" +
                             $"<strong>TEST-MODUS AKTIV</strong><br/>" +
                             $"Diese E-Mail wäre an <strong>{student.Email}</strong> gegangen.<br/>" +
                             $"Kind: {student.FirstName} {student.LastName}</div>" + htmlContent;
            }
            else
            {
                message.To.Add(new MailboxAddress(
                    student.FirstName + " " + student.LastName,
                    student.Email));
            }

            message.Subject = subject;

            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = WrapInHtmlTemplate(htmlContent)
            };

            if (pdfAttachment != null && pdfAttachment.Length > 0)
            {
                // The default attachment name follows the same first and last name pattern as the
                // parents' letter, but with a different prefix.
                string attachmentName = pdfFileName ?? $"Online-Anmeldung_{student.FirstName}_{student.LastName}.pdf";
                bodyBuilder.Attachments.Add(attachmentName, pdfAttachment, new ContentType("application", "pdf"));
                _logger.LogInformation("PDF-Attachment hinzugefügt: {FileName}, Größe: {Size} bytes", attachmentName, pdfAttachment.Length);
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
            _logger.LogError(ex, "Fehler beim Senden der Online-Registrierungs-E-Mail für {Student}",
                student.FirstName + " " + student.LastName);
            return EmailResult.CreateError(student.Email, ex.Message);
        }
    }

    /// <summary>
    /// Delegates to the configuration's IsSmtpConfigured. TestSmtpConnectionAsync checks it before
    /// connecting; the send methods do not.
    /// </summary>
    public bool IsConfigured()
    {
        return _configuration.IsSmtpConfigured;
    }

    public string GetFromEmail()
    {
        return _configuration.SmtpFromEmail;
    }

    /// <summary>
    /// Opens a new SMTP connection for this one message, authenticates, sends and disconnects, so
    /// no connection is kept between calls. Exceptions are not caught here; they reach the calling
    /// method's catch. The finally block disposes the client even when a step throws.
    /// </summary>
    private async Task SendEmailAsync(MimeMessage message)
    {
        var client = new SmtpClient();

        try
        {
            var secureOptions = GetSecureSocketOptions();
            await client.ConnectAsync(_configuration.SmtpServer, _configuration.SmtpPort, secureOptions);

            var password = _configuration.SmtpPasswordDecrypted;
            await client.AuthenticateAsync(_configuration.SmtpUsername, password);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }
        finally
        {
            client?.Dispose();
        }
    }

    /// <summary>
    /// Replaces three placeholders in both curly and square bracket forms. For example "Klasse
    /// {Klasse}" with class name 5a becomes "Klasse 5a"; when the student has no SchoolClass it
    /// becomes "Klasse ". Matching is case-sensitive, so {vorname} stays as written. Null or empty
    /// text is returned unchanged.
    /// </summary>
    private string ReplacePlaceholders(string text, Student student)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        text = text.Replace("{Vorname}", student.FirstName ?? "");
        text = text.Replace("{Nachname}", student.LastName ?? "");
        text = text.Replace("{Klasse}", student.SchoolClass?.Name ?? "");

        text = text.Replace("[Vorname]", student.FirstName ?? "");
        text = text.Replace("[Nachname]", student.LastName ?? "");
        text = text.Replace("[Klasse]", student.SchoolClass?.Name ?? "");

        return text;
    }

    /// <summary>
    /// Handles only bold, italic and line breaks. Bold runs first, so double stars are gone before
    /// the single-star rule. Its lookarounds keep it from matching a star that belongs to a pair.
    /// Example: "**Wichtig** bitte *bis Freitag*\nDanke" becomes
    /// "&lt;strong&gt;Wichtig&lt;/strong&gt; bitte &lt;em&gt;bis
    /// Freitag&lt;/em&gt;&lt;br/&gt;Danke". Because . does not match a newline and line breaks are
    /// converted last, a marker pair never spans lines. All other text is passed through unchanged.
    /// </summary>
    private string ConvertMarkdownToHtml(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
            return markdown;

        markdown = Regex.Replace(markdown, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
        markdown = Regex.Replace(markdown, @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)", "<em>$1</em>");
        markdown = markdown.Replace("\n", "<br/>");

        return markdown;
    }

    /// <summary>
    /// Groups the student's participations by weekday, Monday to Friday, keeping only days with at
    /// least one booking. It renders them as a table or a list depending on UseTableFormatInLetter.
    /// Participations without an Offering match no day group and are left out, which is why the
    /// renderers can read participation.Offering without a null check.
    /// </summary>
    private string GenerateOfferingsHtml(Student student)
    {
        if (student.Participations == null || !student.Participations.Any())
        {
            return "<p style='font-style: italic;'>Keine Ganztagsangebote gebucht.</p>";
        }

        // Each entry holds a deferred Where query, so the participations are filtered again each
        // time an entry is enumerated.
        var activeDays = new List<(string DayName, Day DayEnum, IEnumerable<Participation> Participations)>
        {
            ("Montag", Day.Monday, student.Participations.Where(p => p.Offering?.Day == Day.Monday)),
            ("Dienstag", Day.Tuesday, student.Participations.Where(p => p.Offering?.Day == Day.Tuesday)),
            ("Mittwoch", Day.Wednesday, student.Participations.Where(p => p.Offering?.Day == Day.Wednesday)),
            ("Donnerstag", Day.Thursday, student.Participations.Where(p => p.Offering?.Day == Day.Thursday)),
            ("Freitag", Day.Friday, student.Participations.Where(p => p.Offering?.Day == Day.Friday))
        }.Where(d => d.Participations.Any()).ToList();

        // Reached when bookings exist but none falls on Monday to Friday. It also guarantees the
        // renderers get a non-empty list, so Max in the table renderer always has input.
        if (!activeDays.Any())
        {
            return "<p style='font-style: italic;'>Keine Ganztagsangebote gebucht.</p>";
        }

        if (_configuration.UseTableFormatInLetter)
        {
            return GenerateOfferingsHtmlAsTable(activeDays);
        }
        else
        {
            return GenerateOfferingsHtmlAsList(activeDays);
        }
    }

    /// <summary>
    /// Lays the days out as columns, with uppercase day names as headers and one booking per cell.
    /// A booking's name falls back to its Acronym when Name is null or empty.
    /// </summary>
    private string GenerateOfferingsHtmlAsTable(List<(string DayName, Day DayEnum, IEnumerable<Participation> Participations)> activeDays)
    {
        string html = "<table style='width: 100%; border-collapse: collapse; margin: 20px 0; border: 1px solid #333;'>";

        html += "<thead><tr style='background-color: #f0f0f0;'>";
        foreach (var day in activeDays)
        {
            html += $"<th style='padding: 10px; text-align: center; border: 1px solid #333; font-weight: bold;'>{day.DayName.ToUpper()}</th>";
        }
        html += "</tr></thead>";

        html += "<tbody>";

        // Rows are filled by index across the days. For example, with Monday 3, Tuesday 1 and
        // Friday 2 bookings, maxRows is 3, and Tuesday's rows 2 and 3 are padded with &nbsp; so
        // every row has one cell per header column.
        int maxRows = activeDays.Max(d => d.Participations.Count());

        for (int i = 0; i < maxRows; i++)
        {
            html += "<tr>";

            foreach (var day in activeDays)
            {
                // The day's query is turned into a list for each cell so that index i can be used.
                // The order is the order of student.Participations.
                var participations = day.Participations.ToList();

                html += "<td style='padding: 8px; border: 1px solid #333; vertical-align: top;'>";

                if (i < participations.Count)
                {
                    var participation = participations[i];
                    var offering = participation.Offering;

                    string name = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;
                    html += $"<strong>{name}</strong>";

                    // Times are shown only when enabled and when OfferingTimes has an entry for
                    // this offering type. ContainsKey keeps the indexer from being called with a
                    // missing key.
                    if (_configuration.ShowOfferingTimes && _configuration.OfferingTimes.ContainsKey(offering.OfferingType))
                    {
                        var times = _configuration.OfferingTimes[offering.OfferingType];
                        html += $"<br/><span style='font-size: 11px; color: #1976D2;'>{times.TimeRange}</span>";
                    }

                    // The room is shown only when enabled and the offering has a non-empty room.
                    if (_configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
                    {
                        html += $"<br/><span style='font-size: 11px; color: #666;'>({offering.Room})</span>";
                    }
                }
                else
                {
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
    /// Writes one bold day heading and one bullet list per active day. Name fallback and the
    /// conditions for times and rooms are the same as in the table layout, but times appear in
    /// brackets and the room after a dash.
    /// </summary>
    private string GenerateOfferingsHtmlAsList(List<(string DayName, Day DayEnum, IEnumerable<Participation> Participations)> activeDays)
    {
        string html = "<div style='margin: 20px 0;'>";

        foreach (var day in activeDays)
        {
            html += $"<p><strong>{day.DayName}</strong></p>";
            html += "<ul style='margin-top: 5px; margin-bottom: 15px;'>";

            foreach (var participation in day.Participations)
            {
                var offering = participation.Offering;
                string name = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;
                html += $"<li>{name}";

                if (_configuration.ShowOfferingTimes && _configuration.OfferingTimes.ContainsKey(offering.OfferingType))
                {
                    var times = _configuration.OfferingTimes[offering.OfferingType];
                    html += $" <span style='color: #1976D2;'>({times.TimeRange})</span>";
                }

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
    /// Wraps the body fragment in a full HTML page with a German language tag, UTF-8 charset, an
    /// 800 pixel width limit and a footer with the send time. The footer reads the clock separately
    /// from any date line inside the content.
    /// </summary>
    private string WrapInHtmlTemplate(string content)
    {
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
    /// Accepts an address only if System.Net.Mail.MailAddress parses it and reports the exact same
    /// string back. Input with a display name and an address in angle brackets parses, but Address
    /// then holds only the bracketed part, so the comparison fails and it is rejected. A string
    /// that cannot be parsed throws and also yields false.
    /// </summary>
    private bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }
}
