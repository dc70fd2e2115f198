/*
 * Shows a preview of the online-registration email built from the configured letter texts, filled
 * with a fixed sample student, demo code and demo URL, and can send one test copy to the
 * configured BCC address. The constructor checks its dependencies, then LoadPreview builds the
 * demo URL, the QR image, the HTML body, the sender and the subject, and CheckEmailConfiguration
 * decides whether the send button is usable. The click handler reuses the demo values that
 * LoadPreview stored in fields, so it relies on LoadPreview having run first. ShowSendStatus and
 * HideSendStatus drive the status row while a send is in progress and after it ends.
 */
using FontAwesome6;
using GTP.Config;
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace GTP.Dialogs
{
	/// <summary>
	/// Dialog zur Vorschau der Online-Anmeldung E-Mail mit Demo-Daten und QR-Code
	/// </summary>
	public partial class OnlineRegistrationEmailPreviewDialog : Window
	{
		private readonly Configuration _configuration;
		private readonly ILogger _logger;
		private readonly QRCodeService _qrCodeService;
		private readonly IEmailService _emailService;
		/// <summary>
		/// Set by LoadPreview and read again by SendTestEmailButton_Click, which copies its name
		/// and class into the test recipient.
		/// </summary>
		private Student _sampleStudent;
		private string _demoCode;
		private string _demoUrl;
		/// <summary>
		/// Stays null when QR generation fails; BuildEmailBody then leaves out the QR column, and
		/// the test send passes null as well.
		/// </summary>
		private string _qrCodeBase64;

		public OnlineRegistrationEmailPreviewDialog(
			Configuration configuration,
			ILogger logger,
			QRCodeService qrCodeService,
			IEmailService emailService)
		{
			// Must run before the named controls (buttons, text blocks, browser) are used by
			// LoadPreview and CheckEmailConfiguration.
			InitializeComponent();

			this.ApplyThemeTitleBar();

			_configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_qrCodeService = qrCodeService ?? throw new ArgumentNullException(nameof(qrCodeService));
			_emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));

			// The preview is built only after all dependencies are assigned, because it reads the
			// configuration and the QR service.
			LoadPreview();
			CheckEmailConfiguration();
		}

		/// <summary>
		/// Prüft, ob E-Mail-Versand konfiguriert ist und deaktiviert ggf. den Test-Button
		/// </summary>
		private void CheckEmailConfiguration()
		{
			// SMTP is checked before the BCC address. A missing SMTP setup therefore takes
			// priority in the tooltip, even if an address is also missing.
			if (!_emailService.IsConfigured())
			{
				SendTestEmailButton.IsEnabled = false;
				SendTestEmailButton.ToolTip = "SMTP ist nicht konfiguriert. Bitte konfigurieren Sie zuerst die E-Mail-Einstellungen.";
				return;
			}

			var testEmail = _configuration.SmtpBccEmail;
			if (string.IsNullOrWhiteSpace(testEmail))
			{
				SendTestEmailButton.IsEnabled = false;
				SendTestEmailButton.ToolTip = "Keine Test-/BCC-Adresse konfiguriert. Bitte hinterlegen Sie eine Test-E-Mail-Adresse in den Einstellungen.";
				return;
			}

			// This point is reached only when both checks pass. The button's enabled state is left
			// as set in the markup, and only the tooltip changes to name the recipient.
			SendTestEmailButton.ToolTip = $"Sendet diese Vorschau-E-Mail an: {testEmail}";
		}

		private void LoadPreview()
		{
			try
			{
				// Demo-Student erstellen
				_sampleStudent = CreateSampleStudent();

				// Demo-Registrierungscode und -URL generieren
				_demoCode = "ABC-123-XYZ";

				var baseUrl = _configuration.OnlineParentAppUrl ?? "https://anmeldung.example/online";
				// Sicherstellen, dass URL mit / endet bevor wir anhängen
				if (!baseUrl.EndsWith("/"))
					baseUrl += "/";
				_demoUrl = $"{baseUrl}angebote?code={_demoCode}";

				// QR-Code generieren
				try
				{
					// QR errors have their own catch, so the preview still renders with only the
					// code and link if the image cannot be produced.
					_qrCodeBase64 = _qrCodeService.GenerateQRCodeBase64(_demoUrl, pixelPerModule: 10);
					_logger.LogDebug("Demo-QR-Code für Vorschau generiert");
				}
				catch (Exception qrEx)
				{
					_logger.LogWarning(qrEx, "QR-Code-Generierung für Vorschau fehlgeschlagen");
					_qrCodeBase64 = null;
				}

				// E-Mail-Body erstellen
				var emailBody = BuildEmailBody(_sampleStudent, _demoCode, _demoUrl, _qrCodeBase64);

				// Absender
				var fromName = _configuration.SmtpFromName ?? "Ganztagsplaner";
				var fromEmail = _configuration.SmtpFromEmail ?? "schule@example.com";
				FromTextBlock.Text = $"{fromName} <{fromEmail}>";

				// Betreff
				var subject = _configuration.OnlineRegistrationLetterHeading ?? "Online-Anmeldung Ganztagsangebot";
				// The subject takes the same {…}/[…] placeholders as the body, so "Anmeldung
				// [Klasse]" shows as "Anmeldung 4a".
				subject = ReplacePlaceholders(subject, _sampleStudent);
				SubjectTextBlock.Text = subject;

				// WebBrowser mit E-Mail-Inhalt füllen
				EmailBodyBrowser.NavigateToString(emailBody);

				_logger.LogInformation("E-Mail-Vorschau erfolgreich geladen");
			}
			catch (Exception ex)
			{
				// Any other failure leaves the dialog open with whatever fields were already
				// filled, and shows the error message instead of closing the dialog.
				_logger.LogError(ex, "Fehler beim Laden der E-Mail-Vorschau");
				DialogService.ShowError(
					$"Fehler beim Laden der Vorschau:\n\n{ex.Message}",
					"Fehler");
			}
		}

		private Student CreateSampleStudent()
		{
			return new Student
			{
				Id = -1,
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
		/// Builds the body in a fixed order: intro text, main text, code box (QR column and
		/// code/link column), deadline, closing text. Each configured text that is empty or
		/// whitespace is skipped entirely. Configured texts go through ReplacePlaceholders before
		/// ConvertMarkdownToHtml, so the values filled in for the placeholders are also subject to
		/// the Markdown rules.
		/// </summary>
		private string BuildEmailBody(Student student, string registrationCode, string registrationUrl, string qrCodeBase64)
		{
			var body = "<div>";

			// Einleitungstext
			if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterIntroText))
			{
				var introText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterIntroText, student);
				introText = ConvertMarkdownToHtml(introText);
				body += $"<p>{introText}</p>";
			}

			// Haupttext
			if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterMainText))
			{
				var mainText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterMainText, student);
				mainText = ConvertMarkdownToHtml(mainText);
				body += $"<p>{mainText}</p>";
			}

			// Code-Box mit QR-Code
			body += "<div style='background-color: #f8f9fa; border: 2px solid #1976D2; border-radius: 8px; padding: 20px; margin: 20px 0;'>";

			// Tabellen-Layout für besseres Rendering in E-Mail-Clients
			body += "<table style='width: 100%; border-collapse: collapse;'><tr>";

			// QR-Code-Spalte
			if (!string.IsNullOrWhiteSpace(qrCodeBase64))
			{
				// A fixed-width table cell keeps the QR image beside the code, because many email
				// clients render tables more reliably than floats or flexbox.
				body += "<td style='width: 200px; text-align: center; vertical-align: middle; padding-right: 20px;'>";
				body += "<div style='background-color: white; padding: 10px; border-radius: 8px; display: inline-block;'>";
				// Eingebettetes Base64-Bild für QR-Code
				body += $"<img src='data:image/png;base64,{qrCodeBase64}' alt='QR-Code' style='width: 180px; height: 180px; display: block;'/>";
				body += "</div>";
				body += "<p style='margin-top: 10px; font-size: 12px; color: #666;'><strong>Option 1:</strong> QR-Code scannen</p>";
				body += "</td>";
			}

			// Code und Link Spalte
			body += "<td style='vertical-align: middle;'>";
			body += $"<p style='margin: 0 0 15px 0;'><strong style='font-size: 16px;'>Ihr persönlicher Anmeldecode:</strong></p>";
			body += $"<p style='margin: 0 0 20px 0;'><code style='font-size: 24px; background-color: #fff; padding: 10px 15px; border-radius: 4px; border: 2px dashed #1976D2; display: inline-block; font-weight: bold; letter-spacing: 2px;'>{registrationCode}</code></p>";

			// The heading depends on the QR image. With the image present the link is "Option 2",
			// and without it the link is the only path, so the heading has no number.
			body += $"<p style='margin: 0 0 8px 0;'><strong style='font-size: 14px;'>{(string.IsNullOrWhiteSpace(qrCodeBase64) ? "Zur Online-Anmeldung:" : "Option 2: Link verwenden:")}</strong></p>";
			body += $"<p style='margin: 0;'><a href='{registrationUrl}' style='color: #1976D2; font-size: 14px; word-break: break-all;'>{registrationUrl}</a></p>";
			body += "</td>";

			body += "</tr></table>";
			body += "</div>";

			// Frist
			if (_configuration.OnlineSelectionDeadline.HasValue)
			{
				// Example: a deadline of 2 PM on the 5th of a month shows as "05.MM.yyyy 14:00
				// Uhr", in 24-hour format with day first.
				body += $"<p style='color: #d32f2f;'><strong>Anmeldefrist:</strong> {_configuration.OnlineSelectionDeadline.Value:dd.MM.yyyy HH:mm} Uhr</p>";
			}

			// Schlusstext
			if (!string.IsNullOrWhiteSpace(_configuration.OnlineRegistrationLetterClosingText))
			{
				var closingText = ReplacePlaceholders(_configuration.OnlineRegistrationLetterClosingText, student);
				closingText = ConvertMarkdownToHtml(closingText);
				body += $"<p>{closingText}</p>";
			}

			body += "</div>";

			return WrapInHtmlTemplate(body);
		}

		/// <summary>
		/// Both bracket styles are supported, and a null name or missing class becomes an empty
		/// string. Example: "Hallo {Vorname} [Nachname], Klasse {Klasse}" becomes "Hallo Maxi
		/// Mustermann, Klasse 4a". Null or empty text is returned as is.
		/// </summary>
		private string ReplacePlaceholders(string text, Student student)
		{
			if (string.IsNullOrEmpty(text))
				return text;

			// Ersetze geschweifte Klammern: {Vorname}, {Nachname}, {Klasse}
			text = text.Replace("{Vorname}", student.FirstName ?? "");
			text = text.Replace("{Nachname}", student.LastName ?? "");
			text = text.Replace("{Klasse}", student.SchoolClass?.Name ?? "");

			// Ersetze eckige Klammern: [Vorname], [Nachname], [Klasse]
			text = text.Replace("[Vorname]", student.FirstName ?? "");
			text = text.Replace("[Nachname]", student.LastName ?? "");
			text = text.Replace("[Klasse]", student.SchoolClass?.Name ?? "");

			return text;
		}

		/// <summary>
		/// Bold runs before italic: "**a** *b*" first becomes "&lt;strong&gt;a&lt;/strong&gt; *b*",
		/// then "&lt;strong&gt;a&lt;/strong&gt; &lt;em&gt;b&lt;/em&gt;". The lookarounds in the
		/// italic pattern skip any asterisk that is next to another one. Newlines then become
		/// "&lt;br/&gt;", so "x\ny" gives "x&lt;br/&gt;y".
		/// </summary>
		private string ConvertMarkdownToHtml(string markdown)
		{
			if (string.IsNullOrEmpty(markdown))
				return markdown;

			// Einfache Markdown-zu-HTML-Konvertierung
			// Bold: **text**
			markdown = Regex.Replace(markdown, @"\*\*(.+?)\*\*", "<strong>$1</strong>");

			// Italic: *text*
			markdown = Regex.Replace(markdown, @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)", "<em>$1</em>");

			// Line breaks: \n
			markdown = markdown.Replace("\n", "<br/>");

			return markdown;
		}

		private string WrapInHtmlTemplate(string content)
		{
			// DateTime.Now is evaluated when the preview is built, so the "Gesendet am" footer
			// shows the time the dialog loaded, not a later send time.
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
		/// Runs as async void, so every failure must be caught inside; the catch block covers both
		/// thrown exceptions and unsuccessful send results.
		/// </summary>
		private async void SendTestEmailButton_Click(object sender, RoutedEventArgs e)
		{
			var testEmail = _configuration.SmtpBccEmail;
			// Checked again here even though CheckEmailConfiguration may have disabled the button,
			// because the configured address is read afresh on each click.
			if (string.IsNullOrWhiteSpace(testEmail))
			{
				DialogService.ShowInfo(
					"Keine Test-/BCC-Adresse konfiguriert.\n\nBitte hinterlegen Sie eine Test-E-Mail-Adresse in den Einstellungen.",
					"Keine Test-Adresse",
					buttonIcon: EFontAwesomeIcon.Solid_Gear);
				return;
			}

			var confirm = DialogService.Confirm(
				$"Möchten Sie diese Vorschau-E-Mail wirklich an die Test-Adresse senden?\n\n" +
				$"Empfänger: {testEmail}\n" +
				$"Betreff: {SubjectTextBlock.Text}\n\n" +
				$"Die E-Mail enthält den Demo-QR-Code und Beispieldaten.",
				this,
				"Test-E-Mail senden",
				"Ja",
				"Nein");

			if (!confirm)
				return;

			// Disabled while sending so that repeated clicks cannot start parallel sends; every
			// path after this point turns it back on.
			SendTestEmailButton.IsEnabled = false;
			ShowSendStatus("sending", "E-Mail wird gesendet...");

			try
			{
				_logger.LogInformation("Sende Test-E-Mail an {Email}", testEmail);

				// Demo-Student mit geänderter E-Mail-Adresse erstellen
				var testStudent = new Student
				{
					Id = _sampleStudent.Id,
					FirstName = _sampleStudent.FirstName,
					LastName = _sampleStudent.LastName,
					Email = testEmail,
					SchoolClass = _sampleStudent.SchoolClass
				};

				// Sende E-Mail mit Demo-QR-Code als Base64 (kein Dateipfad nötig)
				var result = await _emailService.SendOnlineRegistrationAsync(
					testStudent,
					_demoCode,
					_demoUrl,
					documentPath: null,  // Kein Dokument bei Test-Versand
					qrCodePath: null,    // Verwende qrCodeBase64 Parameter stattdessen
					qrCodeBase64: _qrCodeBase64);  // Demo-QR-Code mitsenden

				if (result.Success)
				{
					ShowSendStatus("success", $"✓ Test-E-Mail erfolgreich an {testEmail} gesendet!");
					_logger.LogInformation("Test-E-Mail erfolgreich an {Email} gesendet", testEmail);

					// Nach 3 Sekunden Status ausblenden
					await Task.Delay(3000);
					SendTestEmailButton.IsEnabled = true;
					HideSendStatus();
				}
				else
				{
					// Turning a failed result into an exception sends it through the same logging,
					// error dialog and button reset as thrown errors.
					throw new Exception(result.ErrorMessage ?? "Unbekannter Fehler");
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Fehler beim Senden der Test-E-Mail an {Email}", testEmail);
				// The error status is set before the modal error dialog, so it is visible while
				// the dialog is open, and it is hidden once the dialog closes.
				ShowSendStatus("error", $"✗ Fehler beim Senden");

				DialogService.ShowError(
					$"Fehler beim Senden der Test-E-Mail:\n\n{ex.Message}\n\nBitte überprüfen Sie die SMTP-Einstellungen.",
					"Fehler beim E-Mail-Versand");

				SendTestEmailButton.IsEnabled = true;
				HideSendStatus();
			}
		}

		/// <summary>
		/// Zeigt eine Statusmeldung im Dialog an
		/// </summary>
		private void ShowSendStatus(string status, string message)
		{
			SendStatusPanel.Visibility = Visibility.Visible;
			SendStatusText.Text = message;

			// Any other status string still shows the panel and the message, but keeps the icon,
			// spin and colours from the previous call.
			switch (status)
			{
				case "sending":
					SendStatusIcon.Icon = EFontAwesomeIcon.Solid_Spinner;
					SendStatusIcon.Spin = true;
					SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2"));
					SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2"));
					break;

				case "success":
					SendStatusIcon.Icon = EFontAwesomeIcon.Solid_CircleCheck;
					SendStatusIcon.Spin = false;
					SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
					SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
					break;

				case "error":
					SendStatusIcon.Icon = EFontAwesomeIcon.Solid_CircleXmark;
					SendStatusIcon.Spin = false;
					SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
					SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
					break;
			}
		}

		/// <summary>
		/// Versteckt die Statuszeile
		/// </summary>
		private void HideSendStatus()
		{
			// Collapsed rather than Hidden, so the row also gives up its layout space.
			SendStatusPanel.Visibility = Visibility.Collapsed;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
