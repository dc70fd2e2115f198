/*
 * Builds a preview of the parent-letter e-mail for a made-up pupil and lets the user send a test
 * mail to the configured BCC address. The constructor runs LoadPreview, which creates the sample
 * pupil and fills sender and subject. It then has BuildEmailBody put together the date, the body
 * text, the offerings HTML and the ending text, wrap them in a full HTML page and hand the page to
 * the WebBrowser. CheckEmailConfiguration then decides whether the send button can be used. The
 * click handler reuses the pupil stored by LoadPreview, and ShowSendStatus and HideSendStatus
 * drive the status panel.
 */
using GTP.Config;
using GTP.Entities;
using FontAwesome6;
using GTP.Extensions;
using GTP.Services;
using GTP.Types;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ColorConverter = System.Windows.Media.ColorConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace GTP.Dialogs
{
    /// <summary>
    /// Interaction logic for ParentLetterEmailPreviewDialog.xaml
    /// </summary>
    public partial class ParentLetterEmailPreviewDialog : Window
    {
        /// <summary>
        /// Read on every build and send, never cached, so it supplies the letter texts, the sender,
        /// the BCC test address and the flags for table format, times and rooms as they are at that
        /// moment.
        /// </summary>
        private readonly Configuration _configuration;
        private readonly ILogger _logger;
        private readonly IEmailService _emailService;
        /// <summary>
        /// Set by LoadPreview and reused by the send handler, so the test mail carries the same
        /// pupil, class and offerings as the preview.
        /// </summary>
        private Student? _sampleStudent;

        /// <summary>
        /// All three dependencies are required. A null argument throws before the preview is built.
        /// </summary>
        public ParentLetterEmailPreviewDialog(
            Configuration configuration,
            ILogger logger,
            IEmailService emailService)
        {
            // Must come before LoadPreview and CheckEmailConfiguration, because both write to
            // named elements that this call creates.
            InitializeComponent();
            this.ApplyThemeTitleBar();

            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));

            // The preview is built even when SMTP is not set up. CheckEmailConfiguration only
            // affects the send button, so the order of these two calls matters only for what gets
            // logged.
            LoadPreview();
            CheckEmailConfiguration();
        }

        /// <summary>
        /// Runs only once, from the constructor. SMTP is checked before the BCC address, so when
        /// both are missing the tooltip names SMTP. The button is never enabled here; in the ready
        /// case it keeps the enabled state it has from XAML.
        /// </summary>
        private void CheckEmailConfiguration()
        {
            // Check if SMTP is configured
            if (!_emailService.IsConfigured())
            {
                // Greys out the button and puts the reason in the tooltip.
                SendTestEmailButton.IsEnabled = false;
                SendTestEmailButton.ToolTip = "SMTP ist nicht konfiguriert. Bitte konfigurieren Sie zuerst die E-Mail-Einstellungen.";
                return;
            }

            // Check if BCC/Test email is configured
            var testEmail = _configuration.SmtpBccEmail;
            // Whitespace-only counts as missing, the same test the click handler repeats.
            if (string.IsNullOrWhiteSpace(testEmail))
            {
                SendTestEmailButton.IsEnabled = false;
                SendTestEmailButton.ToolTip = "Keine Test-/BCC-Adresse konfiguriert. Bitte hinterlegen Sie eine Test-E-Mail-Adresse in den Einstellungen.";
                return;
            }

            // Enable the button and show which address will receive the test email
            SendTestEmailButton.ToolTip = $"Sendet diese Vorschau-E-Mail an: {testEmail}";
        }

        private void LoadPreview()
        {
            // Any exception while building is logged and shown to the user. The dialog stays open
            // with whatever fields were set before the failure.
            try
            {
                // Create sample student for preview
                _sampleStudent = CreateSampleStudent();

                // Generate HTML email body
                var htmlEmailBody = BuildEmailBody(_sampleStudent);

                // Set sender - use config or defaults
                var fromName = _configuration.SmtpFromName ?? "Ganztagsplaner";
                // The fallbacks apply only to null. A configured empty string is shown as is.
                var fromAddress = _configuration.SmtpFromEmail ?? "schule@example.com";
                FromTextBlock.Text = $"{fromName} <{fromAddress}>";

                // Set subject with placeholders replaced
                var subject = _configuration.LetterToParentsHeading ?? "Information Ganztagsangebot";
                // The subject takes the same placeholders as the body; for example, "Angebote für
                // {Vorname}" becomes "Angebote für Maxi".
                subject = ReplacePlaceholders(subject, _sampleStudent);
                SubjectTextBlock.Text = subject;

                // Load HTML into WebBrowser
                EmailBodyBrowser.NavigateToString(htmlEmailBody);

                // Logged only when every step above has finished without throwing.
                _logger.LogInformation("Elternbrief E-Mail-Vorschau erfolgreich geladen");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Elternbrief E-Mail-Vorschau");
                DialogService.ShowError(
                    $"Fehler beim Laden der Vorschau:\n\n{ex.Message}",
                    "Fehler");
            }
        }

        /// <summary>
        /// Returns a fixed pupil with Id -1 for both pupil and class, plus seven participations:
        /// three on Monday, two on Tuesday and two on Wednesday. Thursday and Friday are empty, so
        /// GenerateOfferingsHtml leaves those days out. Each participation points back to this
        /// student.
        /// </summary>
        private Student CreateSampleStudent()
        {
            var student = new Student
            {
                Id = -1,
                FirstName = "Maxi",
                LastName = "Mustermann",
                Email = "max.mustermann@example.com",
                SchoolClass = new SchoolClass
                {
                    Id = -1,
                    Name = "4a"
                },
                Participations = new List<Participation>()
            };

            // Add sample participations - grouped by day
            student.Participations.Add(new Participation
            {
                Student = student,
                Offering = new Offering
                {
                    Id = 1,
                    Name = "Betreuung",
                    Acronym = "BET",
                    Day = Day.MONDAY,
                    OfferingType = OfferingType.GROUP_UNTIL_13,
                    Room = "Klassenraum 1"
                }
            });

            // Monday's lunch; this and the Monday offering below fill out Monday's three entries.
            student.Participations.Add(new Participation
            {
                Student = student,
                Offering = new Offering
                {
                    Id = 2,
                    Name = "Mittagessen",
                    Acronym = "ME",
                    Day = Day.MONDAY,
                    OfferingType = OfferingType.LUNCH,
                    Room = "Mensa"
                }
            });

            student.Participations.Add(new Participation
            {
                Student = student,
                Offering = new Offering
                {
                    Id = 3,
                    Name = "Fußball-AG",
                    Acronym = "FB",
                    Day = Day.MONDAY,
                    OfferingType = OfferingType.AG,
                    Room = "Sporthalle"
                }
            });

            // Lunch exists as a separate offering per day, each with its own Id, so it shows up
            // under every day it is booked.
            student.Participations.Add(new Participation
            {
                Student = student,
                Offering = new Offering
                {
                    Id = 4,
                    Name = "Mittagessen",
                    Acronym = "ME",
                    Day = Day.TUESDAY,
                    OfferingType = OfferingType.LUNCH,
                    Room = "Mensa"
                }
            });

            student.Participations.Add(new Participation
            {
                Student = student,
                Offering = new Offering
                {
                    Id = 5,
                    Name = "Lernzeit",
                    Acronym = "LZ",
                    Day = Day.TUESDAY,
                    OfferingType = OfferingType.LEARN_TIME,
                    Room = "Klassenraum 2"
                }
            });

            student.Participations.Add(new Participation
            {
                Student = student,
                Offering = new Offering
                {
                    Id = 6,
                    Name = "Mittagessen",
                    Acronym = "ME",
                    Day = Day.WEDNESDAY,
                    OfferingType = OfferingType.LUNCH,
                    Room = "Mensa"
                }
            });

            // Wednesday's second offering, leaving Wednesday with two entries.
            student.Participations.Add(new Participation
            {
                Student = student,
                Offering = new Offering
                {
                    Id = 7,
                    Name = "Bastel-AG",
                    Acronym = "BAS",
                    Day = Day.WEDNESDAY,
                    OfferingType = OfferingType.AG,
                    Room = "Werkraum"
                }
            });

            // The returned student is the only holder of the list; nothing else is built from it.
            return student;
        }

        /// <summary>
        /// Builds the inner HTML in a fixed order (date, body, offerings, ending) and then wraps it
        /// in the page template. Placeholders are replaced before the Markdown conversion, so a
        /// replaced name can itself sit inside bold or italic markers.
        /// </summary>
        private string BuildEmailBody(Student student)
        {
            // Null config texts become empty strings. The blank checks below then skip their
            // paragraphs.
            var bodyText = _configuration.LetterToParentsText ?? "";
            var endingText = _configuration.LetterToParentsEnding ?? "";

            // Replace placeholders
            bodyText = ReplacePlaceholders(bodyText, student);
            // Both texts use the same pupil, so names in the body and in the ending always agree.
            endingText = ReplacePlaceholders(endingText, student);

            // Build HTML email
            var html = $"<div>";

            // Date
            html += $"<p style='text-align: right; color: #666; font-size: 11px;'>{DateTime.Now:dd.MM.yyyy}</p>";

            // Body text (converted from Markdown to HTML)
            if (!string.IsNullOrWhiteSpace(bodyText))
            {
                // For example, "Liebe Eltern von **Maxi**,\nviele Grüße" becomes "Liebe Eltern von
                // <strong>Maxi</strong>,<br/>viele Grüße".
                bodyText = ConvertMarkdownToHtml(bodyText);
                html += $"<p>{bodyText}</p>";
            }

            // Offerings table or list
            var offeringsHtml = GenerateOfferingsHtml(student);
            // Added even when body and ending are both empty, so the letter always shows either
            // offerings or the "none booked" notice.
            html += offeringsHtml;

            // Ending text (converted from Markdown to HTML)
            if (!string.IsNullOrWhiteSpace(endingText))
            {
                endingText = ConvertMarkdownToHtml(endingText);
                // The top margin sets the ending apart from the offerings block.
                html += $"<p style='margin-top: 30px;'>{endingText}</p>";
            }

            html += "</div>";

            // Adds the page skeleton and the footer around the assembled content.
            return WrapInHtmlTemplate(html);
        }

        /// <summary>
        /// Groups the offerings by weekday, Monday to Friday in fixed order, and drops days that
        /// have no offering. A participation with a null Offering, or with a day outside these
        /// five, matches none of the filters and is left out. With the sample data, three groups
        /// remain: Montag, Dienstag and Mittwoch. The groups are lazy Where queries over the list,
        /// so each later loop runs the filter again.
        /// </summary>
        private string GenerateOfferingsHtml(Student student)
        {
            var participations = student.Participations;
            // Null and empty lists both give the italic notice.
            if (participations == null || !participations.Any())
            {
                return "<p style='font-style: italic;'>Keine Ganztagsangebote gebucht.</p>";
            }

            // Group participations by day
            var participationsByDay = new[]
            {
                ("Montag", Day.MONDAY, participations.Where(p => p.Offering?.Day == Day.MONDAY)),
                ("Dienstag", Day.TUESDAY, participations.Where(p => p.Offering?.Day == Day.TUESDAY)),
                ("Mittwoch", Day.WEDNESDAY, participations.Where(p => p.Offering?.Day == Day.WEDNESDAY)),
                ("Donnerstag", Day.THURSDAY, participations.Where(p => p.Offering?.Day == Day.THURSDAY)),
                ("Freitag", Day.FRIDAY, participations.Where(p => p.Offering?.Day == Day.FRIDAY))
            }.Where(d => d.Item3.Any()).ToList();

            if (!participationsByDay.Any())
            {
                // Reached when participations exist but none has a Monday to Friday offering. The
                // user sees the same notice as for an empty list.
                return "<p style='font-style: italic;'>Keine Ganztagsangebote gebucht.</p>";
            }

            // The flag picks the layout only. Both layouts receive the same filtered, day-ordered
            // groups.
            if (_configuration.UseTableFormatInLetter)
            {
                // Table format with time alignment
                return GenerateOfferingsHtmlAsTable(participationsByDay);
            }
            else
            {
                // Grouped list format by day
                return GenerateOfferingsHtmlAsList(participationsByDay);
            }
        }

        // Table with one column per day and rows aligned by time slot
        private string GenerateOfferingsHtmlAsTable(
            List<(string dayName, Day day, IEnumerable<Participation> participations)> activeDays)
        {
            // Each column is an active day and each row is a time slot, so offerings at the same
            // time sit side by side across days.
            var html = "<table style='width: 100%; border-collapse: collapse; margin: 20px 0; border: 1px solid #333;'>";

            // Header row
            html += "<thead><tr style='background-color: #f0f0f0;'>";
            // Headers exist only for active days, in upper case, so the sample gives MONTAG,
            // DIENSTAG and MITTWOCH.
            foreach (var (dayName, _, _) in activeDays)
            {
                html += $"<th style='padding: 10px; text-align: center; border: 1px solid #333; font-weight: bold;'>{dayName.ToUpper()}</th>";
            }
            html += "</tr></thead>";

            // Build time slots for alignment
            var allOfferings = activeDays
                .SelectMany(d => d.participations.Select(p => p.Offering))
                .Where(o => o != null);

            // The rows come from the slots returned for all offerings on the active days together
            // with the configured offering times. Every slot becomes one row, even when only one
            // day has something in it.
            var timeSlots = GTP.Utils.WeeklyOfferingsTimeAlignment.BuildTimeSlots(allOfferings, _configuration.OfferingTimes);

            // Content rows aligned by time
            html += "<tbody>";
            foreach (var timeSlot in timeSlots)
            {
                html += "<tr>";

                foreach (var dayInfo in activeDays)
                {
                    // A cell holds the day's offerings that the alignment helper assigns to this
                    // slot. They are sorted by name, falling back to the acronym when the name is
                    // null.
                    var offeringsInSlot = dayInfo.participations
                        .Select(p => p.Offering)
                        .Where(o => o != null && GTP.Utils.WeeklyOfferingsTimeAlignment.BelongsToSlot(o!, timeSlot, _configuration.OfferingTimes))
                        .OrderBy(o => o!.Name ?? o.Acronym)
                        .ToList();

                    html += "<td style='padding: 8px; border: 1px solid #333; vertical-align: top;'>";

                    if (offeringsInSlot.Any())
                    {
                        // A second offering in the same cell follows a blank line, so two
                        // offerings sharing a slot stay visually apart.
                        for (int i = 0; i < offeringsInSlot.Count; i++)
                        {
                            var offering = offeringsInSlot[i];
                            if (i > 0)
                            {
                                html += "<br/><br/>"; // Leerzeile zwischen Angeboten
                            }

                            // Nur Name (fett)
                            var displayName = string.IsNullOrEmpty(offering.Name)
                                ? offering.Acronym
                                : offering.Name;
                            html += $"<strong>{displayName}</strong>";

                            // Zeiten
                            var timeText = GTP.Utils.OfferingTimeResolver.FormatEffectiveRange(offering, _configuration.OfferingTimes);
                            // The time appears only when the setting is on and the resolver
                            // returns non-blank text. With the setting off, the text is still
                            // computed but not used.
                            if (_configuration.ShowOfferingTimes && !string.IsNullOrWhiteSpace(timeText))
                            {
                                html += $"<br/><span style='font-size: 11px; color: #1976D2;'>{timeText}</span>";
                            }

                            // Raum
                            if (_configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
                            {
                                // The room is in parentheses on its own line, in smaller grey
                                // text.
                                html += $"<br/><span style='font-size: 11px; color: #666;'>({offering.Room})</span>";
                            }
                        }
                    }
                    else
                    {
                        // A non-breaking space keeps the cell from being empty, so its borders and
                        // height render like the filled cells.
                        html += "&nbsp;";
                    }

                    html += "</td>";
                }

                html += "</tr>";
            }
            html += "</tbody></table>";

            return html;
        }

        // List grouped by day
        private string GenerateOfferingsHtmlAsList(
            List<(string dayName, Day day, IEnumerable<Participation> participations)> activeDays)
        {
            // One bold day heading per active day, followed by that day's offerings as bullet
            // points.
            var html = "<div style='margin: 20px 0;'>";

            foreach (var (dayName, _, participations) in activeDays)
            {
                // Day header (bold)
                html += $"<p><strong>{dayName}</strong></p>";

                // Offerings as HTML list
                html += "<ul style='margin-top: 5px; margin-bottom: 15px;'>";

                // Unlike the table, entries keep the order of the participation list and are not
                // sorted.
                foreach (var participation in participations)
                {
                    var offering = participation.Offering;
                    // Offering is not null here, because the day filter only kept participations
                    // whose Offering matched a weekday.
                    var displayName = string.IsNullOrEmpty(offering.Name)
                        ? offering.Acronym
                        : offering.Name;

                    html += $"<li>{displayName}";

                    // Zeiten
                    var timeText = GTP.Utils.OfferingTimeResolver.FormatEffectiveRange(offering, _configuration.OfferingTimes);
                    if (_configuration.ShowOfferingTimes && !string.IsNullOrWhiteSpace(timeText))
                    {
                        // One list item reads the name, then the time in parentheses, then a dash
                        // and the room, each part depending on its setting.
                        html += $" <span style='color: #1976D2;'>({timeText})</span>";
                    }

                    // Raum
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
        /// Fills in first name, last name and class name. Both the {…} and the […] forms are
        /// supported, and the match is case-sensitive. For example, "Klasse [Klasse]" becomes
        /// "Klasse 4a". Missing values are replaced by an empty string. Null or empty text is
        /// returned unchanged.
        /// </summary>
        private string ReplacePlaceholders(string text, Student student)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            text = text.Replace("{Vorname}", student.FirstName ?? "");
            text = text.Replace("{Nachname}", student.LastName ?? "");
            text = text.Replace("{Klasse}", student.SchoolClass?.Name ?? "");

            // Also support square brackets
            text = text.Replace("[Vorname]", student.FirstName ?? "");
            // Square-bracket forms get exactly the same values as the curly forms above.
            text = text.Replace("[Nachname]", student.LastName ?? "");
            text = text.Replace("[Klasse]", student.SchoolClass?.Name ?? "");

            return text;
        }

        /// <summary>
        /// Handles only **bold**, *italic* and line breaks. Bold runs first, so "**a**" is already
        /// &lt;strong&gt; before the italic pass. The italic pattern's lookarounds keep it from
        /// matching an asterisk next to another asterisk. Both patterns run before newlines are
        /// converted, and "." does not match "\n", so emphasis never spans lines.
        /// </summary>
        private string ConvertMarkdownToHtml(string markdown)
        {
            if (string.IsNullOrEmpty(markdown))
                return markdown;

            // Convert **text** to <strong>text</strong>
            markdown = System.Text.RegularExpressions.Regex.Replace(
                markdown,
                @"\*\*(.+?)\*\*",
                "<strong>$1</strong>");

            // Convert *text* to <em>text</em>
            markdown = System.Text.RegularExpressions.Regex.Replace(
                markdown,
                @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)",
                "<em>$1</em>");

            // Convert newlines to <br/>
            markdown = markdown.Replace("\n", "<br/>");

            // Any other Markdown syntax is passed through as literal text.
            return markdown;
        }

        /// <summary>
        /// Uses single-quoted attributes, so the verbatim interpolated string needs no escaped
        /// double quotes. The footer reads the clock again, separately from the date at the top of
        /// the body.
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
        /// An async void event handler. The BCC address is read again here rather than trusting the
        /// state set at construction, and the user has to confirm before anything is sent.
        /// </summary>
        private async void SendTestEmailButton_Click(object sender, RoutedEventArgs e)
        {
            // Get the configured test email address (BCC for testing)
            var testEmail = _configuration.SmtpBccEmail;

            // Same blank test as CheckEmailConfiguration. Here the user gets an info dialog
            // instead of a disabled button.
            if (string.IsNullOrWhiteSpace(testEmail))
            {
                DialogService.ShowInfo(
                    "Keine Test-/BCC-Adresse konfiguriert.\n\n" +
                    "Bitte hinterlegen Sie eine Test-E-Mail-Adresse in den Einstellungen.",
                    "Keine Test-Adresse",
                    "OK",
                    EFontAwesomeIcon.Solid_CircleInfo);
                return;
            }

            // The confirmation shows the recipient and the subject currently displayed. Cancelling
            // returns before the button or the status panel is touched.
            if (!DialogService.ConfirmAction(
                $"Möchten Sie diese Vorschau-E-Mail wirklich an die Test-Adresse senden?\n\n" +
                $"Empfänger: {testEmail}\n" +
                $"Betreff: {SubjectTextBlock.Text}\n\n" +
                $"Die E-Mail enthält Beispieldaten.",
                this,
                "Test-E-Mail senden",
                ConfirmKind.Primary,
                "Senden",
                "Abbrechen",
                EFontAwesomeIcon.Regular_PaperPlane))
            {
                return;
            }

            // Disabled for the whole await, so repeated clicks cannot start parallel sends.
            SendTestEmailButton.IsEnabled = false;
            ShowSendStatus("sending", "E-Mail wird gesendet...");

            try
            {
                // Structured logging keeps the address as a named property.
                _logger.LogInformation("Sende Elternbrief-Test-E-Mail an {Email}", testEmail);

                // Create a copy of the sample student with the test email address
                var studentWithTestEmail = new Student
                {
                    Id = _sampleStudent!.Id,
                    FirstName = _sampleStudent.FirstName,
                    LastName = _sampleStudent.LastName,
                    Email = testEmail, // Override with test email
                    SchoolClass = _sampleStudent.SchoolClass,
                    Participations = _sampleStudent.Participations
                };

                // Use the actual email service to send the parent letter
                var result = await _emailService.SendParentLetterAsync(
                    studentWithTestEmail,
                    pdfAttachment: null); // No PDF attachment for test

                // The test mail is sent using a copy of the sample pupil with Email set to the
                // test address, sharing the same class and participations list. The copy and a
                // null attachment are the only inputs passed; the preview HTML is not. On success,
                // the message stays for three seconds and then the button is re-enabled.
                if (result.Success)
                {
                    ShowSendStatus("success", $"✓ Test-E-Mail erfolgreich an {testEmail} gesendet!");
                    _logger.LogInformation("Elternbrief-Test-E-Mail erfolgreich an {Email} gesendet", testEmail);

                    // Reset button after 3 seconds
                    await Task.Delay(3000);
                    SendTestEmailButton.IsEnabled = true;
                    HideSendStatus();
                }
                else
                {
                    // A failed result is turned into an exception, so reported failures and thrown
                    // errors go through the same catch. A null message becomes "Unbekannter
                    // Fehler".
                    throw new Exception(result.ErrorMessage ?? "Unbekannter Fehler");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Senden der Elternbrief-Test-E-Mail an {Email}", testEmail);
                // The red status is visible while the error dialog is shown. Afterwards the button
                // is re-enabled and the panel hidden, ready for another try.
                ShowSendStatus("error", "✗ Fehler beim Senden");
                DialogService.ShowError(
                    $"Fehler beim Senden der Test-E-Mail:\n\n{ex.Message}\n\nBitte überprüfen Sie die SMTP-Einstellungen.",
                    "Fehler beim E-Mail-Versand");
                SendTestEmailButton.IsEnabled = true;
                HideSendStatus();
            }
        }

        /// <summary>
        /// The status string selects icon and colour: "sending" is a spinning blue paper plane,
        /// "success" a green check and "error" a red cross. Any other string still shows the
        /// message but keeps the icon and colours of the previous call.
        /// </summary>
        private void ShowSendStatus(string status, string message)
        {
            SendStatusPanel.Visibility = Visibility.Visible;
            SendStatusText.Text = message;

            if (status == "sending")
            {
                SendStatusIcon.Icon = EFontAwesomeIcon.Solid_PaperPlane;
                SendStatusIcon.Spin = true;
                SendStatusIcon.Foreground = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString("#1976D2"));
                SendStatusText.Foreground = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString("#1976D2"));
            }
            else if (status == "success")
            {
                SendStatusIcon.Icon = EFontAwesomeIcon.Solid_Check;
                SendStatusIcon.Spin = false;
                SendStatusIcon.Foreground = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString("#4CAF50"));
                SendStatusText.Foreground = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString("#4CAF50"));
            }
            else if (status == "error")
            {
                SendStatusIcon.Icon = EFontAwesomeIcon.Solid_Xmark;
                SendStatusIcon.Spin = false;
                SendStatusIcon.Foreground = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString("#F44336"));
                SendStatusText.Foreground = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString("#F44336"));
            }
        }

        /// <summary>
        /// Collapses the panel; icon and text stay set until the next ShowSendStatus call.
        /// </summary>
        private void HideSendStatus()
        {
            SendStatusPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// IsCancel on this button means the Escape key also triggers this handler and closes the
        /// window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
