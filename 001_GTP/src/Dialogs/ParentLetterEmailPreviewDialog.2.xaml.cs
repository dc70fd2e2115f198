/*
 * Renders a parent-letter email for a fixed sample student so the configured templates can be
 * checked, and can send that sample to the configured test/BCC address. The constructor builds the
 * sample student and merges the configured opening text, an offerings overview and the ending text
 * into one HTML document. It shows that document with sender and subject, then enables or disables
 * the send button depending on the email setup. The send handler later reads the sample student
 * kept in _sampleStudent and the subject shown in SubjectTextBlock, so the preview must be loaded
 * before sending. Sending goes through the email service and reports progress in a status panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using FontAwesome6;
using GTP.Config;
using GTP.Dialogs;
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;

namespace GTP.Dialogs;

public partial class ParentLetterEmailPreviewDialog : Window
{
  /// <summary>
  /// Source of the sender, subject and letter texts, the switches for showing times and rooms, and
  /// the test/BCC address.
  /// </summary>
  private readonly Config.Configuration _configuration;
  private readonly ILogger _logger;
  private readonly IEmailService _emailService;
  /// <summary>
  /// Set by LoadPreview. The send handler copies its name, class and participations into the
  /// student it sends.
  /// </summary>
  private Student? _sampleStudent;

  /// <summary>
  /// All three dependencies are required, and a null argument throws before anything is loaded.
  /// </summary>
  public ParentLetterEmailPreviewDialog(Config.Configuration configuration, ILogger logger, IEmailService emailService)
  {
    InitializeComponent();
    this.ApplyThemeTitleBar();

    _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));

    // Runs before the button check so the preview and the sample student exist as soon as the
    // dialog opens.
    LoadPreview();
    CheckEmailConfiguration();
  }

  /// <summary>
  /// The button stays enabled only when the service reports SMTP as configured and a non-blank
  /// test/BCC address exists. The first failing check sets its own tooltip and returns, so a
  /// missing SMTP setup hides the address message.
  /// </summary>
  private void CheckEmailConfiguration()
  {
    // Check if SMTP is configured
    if (!_emailService.IsConfigured())
    {
      SendTestEmailButton.IsEnabled = false;
      SendTestEmailButton.ToolTip = "SMTP ist nicht konfiguriert. Bitte konfigurieren Sie zuerst die E-Mail-Einstellungen.";
      return;
    }

    // Check if BCC/Test email is configured
    var testEmailAddress = _configuration.SmtpBccEmail;
    // Whitespace-only addresses count as missing, the same rule the send handler applies again
    // before sending.
    if (string.IsNullOrWhiteSpace(testEmailAddress))
    {
      SendTestEmailButton.IsEnabled = false;
      SendTestEmailButton.ToolTip = "Keine Test-/BCC-Adresse konfiguriert. Bitte hinterlegen Sie eine Test-E-Mail-Adresse in den Einstellungen.";
      return;
    }

    // Update tooltip to show where the test email will be sent
    SendTestEmailButton.ToolTip = $"Sendet diese Vorschau-E-Mail an: {testEmailAddress}";
  }

  /// <summary>
  /// Failures here are logged and shown in an error dialog rather than rethrown, so the dialog
  /// still opens with whatever fields were filled before the error.
  /// </summary>
  private void LoadPreview()
  {
    try
    {
      // Create sample student with sample participations
      _sampleStudent = CreateSampleStudent();

      // Build email body with sample data
      var emailBody = BuildEmailBody(_sampleStudent);

      // Set From field
      var fromName = _configuration.SmtpFromName ?? "Ganztagsplaner";
      // The fallbacks apply only when a setting is null. An empty string is shown as it is.
      var fromEmail = _configuration.SmtpFromEmail ?? "schule@example.com";
      FromTextBlock.Text = $"{fromName} <{fromEmail}>";

      // Set Subject field (processed template with sample student name)
      var subject = _configuration.LetterToParentsHeading ?? "Information Ganztagsangebot";
      // The subject goes through the same placeholder replacement as the body, so a heading such
      // as "Angebote für {Vorname}" becomes "Angebote für Maxi".
      subject = ReplacePlaceholders(subject, _sampleStudent);
      SubjectTextBlock.Text = subject;

      // Load email body
      EmailBodyBrowser.NavigateToString(emailBody);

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
  /// Builds an in-memory student with id -1 and a class with id -1. It adds seven participations:
  /// three on Monday, two on Tuesday and two on Wednesday, so both layouts show several days with
  /// different row counts. Each participation points back to the same student object.
  /// </summary>
  private Student CreateSampleStudent()
  {
    // Create sample student "Maxi Mustermann" in Class 4a
    var student = new Student
    {
      Id = -1, // Sample ID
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

    // Monday participations (includes lunch and other offerings)
    student.Participations.Add(new Participation
    {
      Student = student,
      Offering = new Offering
      {
        Id = 1,
        Name = "Betreuung bis 13 Uhr",
        Acronym = "BIS13",
        Day = Types.Day.Monday,
        OfferingType = Types.OfferingType.PlusCare,
        Room = "Klassenraum 1"
      }
    });

    student.Participations.Add(new Participation
    {
      Student = student,
      Offering = new Offering
      {
        Id = 2,
        Name = "Mittagessen",
        Acronym = "ME",
        Day = Types.Day.Monday,
        OfferingType = Types.OfferingType.MiddayMeal,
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
        Day = Types.Day.Monday,
        OfferingType = Types.OfferingType.School,
        Room = "Sporthalle"
      }
    });

    // Tuesday participations
    student.Participations.Add(new Participation
    {
      Student = student,
      Offering = new Offering
      {
        Id = 4,
        Name = "Mittagessen",
        Acronym = "ME",
        Day = Types.Day.Tuesday,
        OfferingType = Types.OfferingType.MiddayMeal,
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
        Day = Types.Day.Tuesday,
        OfferingType = Types.OfferingType.PlusCare,
        Room = "Klassenraum 2"
      }
    });

    // Wednesday participations
    student.Participations.Add(new Participation
    {
      Student = student,
      Offering = new Offering
      {
        Id = 6,
        Name = "Mittagessen",
        Acronym = "ME",
        Day = Types.Day.Wednesday,
        OfferingType = Types.OfferingType.MiddayMeal,
        Room = "Mensa"
      }
    });

    student.Participations.Add(new Participation
    {
      Student = student,
      Offering = new Offering
      {
        Id = 7,
        Name = "Bastel-AG",
        Acronym = "BAS",
        Day = Types.Day.Wednesday,
        OfferingType = Types.OfferingType.School,
        Room = "Werkraum"
      }
    });

    return student;
  }

  /// <summary>
  /// Placeholders are replaced before the Markdown conversion, so names inserted from student data
  /// also pass through that conversion. A null template counts as empty, and an opening or ending
  /// that is empty or whitespace adds no paragraph at all.
  /// </summary>
  private string BuildEmailBody(Student student)
  {
    var emailText = ReplacePlaceholders(_configuration.LetterToParentsText ?? "", student);
    var emailEnding = ReplacePlaceholders(_configuration.LetterToParentsEnding ?? "", student);

    // Build complete HTML email content with offerings table
    var content = "<div>";

    // Add date in top right corner
    content += $"<p style='text-align: right; color: #666; font-size: 11px;'>{DateTime.Now:dd.MM.yyyy}</p>";

    // Add opening text
    if (!string.IsNullOrWhiteSpace(emailText))
    {
      // Convert Markdown to HTML
      emailText = ConvertMarkdownToHtml(emailText);
      content += $"<p>{emailText}</p>";
    }

    // Build offerings table HTML
    var offeringsHtml = GenerateOfferingsHtml(student);
    // The offerings block always sits between the opening and the ending, even when it is only the
    // "no offerings" message.
    content += offeringsHtml;

    // Add ending text with spacing
    if (!string.IsNullOrWhiteSpace(emailEnding))
    {
      // Convert Markdown to HTML
      emailEnding = ConvertMarkdownToHtml(emailEnding);
      content += $"<p style='margin-top: 30px;'>{emailEnding}</p>";
    }

    content += "</div>";

    // Wrap in proper HTML email template
    return WrapInHtmlTemplate(content);
  }

  /// <summary>
  /// Days are collected in fixed Monday-to-Friday order, whatever the order of the participation
  /// list, and days without any participation are dropped. Participations whose Offering is null
  /// match no day and are left out, which is why both renderers can dereference Offering with !. An
  /// empty list and a list holding only such participations both produce the same italic message.
  /// </summary>
  private string GenerateOfferingsHtml(Student student)
  {
    if (student.Participations == null || !student.Participations.Any())
    {
      return "<p style='font-style: italic;'>Keine Ganztagsangebote gebucht.</p>";
    }

    // Group participations by day
    var daysData = new List<(string dayName, Types.Day day, IEnumerable<Participation> participations)>
      {
        ("Montag", Types.Day.Monday, student.Participations.Where(p => p.Offering?.Day == Types.Day.Monday)),
        ("Dienstag", Types.Day.Tuesday, student.Participations.Where(p => p.Offering?.Day == Types.Day.Tuesday)),
        ("Mittwoch", Types.Day.Wednesday, student.Participations.Where(p => p.Offering?.Day == Types.Day.Wednesday)),
        ("Donnerstag", Types.Day.Thursday, student.Participations.Where(p => p.Offering?.Day == Types.Day.Thursday)),
        ("Freitag", Types.Day.Friday, student.Participations.Where(p => p.Offering?.Day == Types.Day.Friday))
      }
      .Where(d => d.participations.Any())
      .ToList();

    if (!daysData.Any())
    {
      return "<p style='font-style: italic;'>Keine Ganztagsangebote gebucht.</p>";
    }

    // Check if we should use table or list format
    if (_configuration.UseTableFormatInLetter == true)
    {
      // Only a setting equal to true selects the table. Any other value falls through to the list
      // layout.
      return GenerateOfferingsHtmlAsTable(daysData);
    }
    else
    {
      return GenerateOfferingsHtmlAsList(daysData);
    }
  }

  /// <summary>
  /// Lays the days out as columns and fills rows by position, so row i holds each day's i-th
  /// participation. With the sample data, Monday has three entries while Tuesday and Wednesday have
  /// two each. Three rows are therefore built, and the last row has blank cells under Tuesday and
  /// Wednesday.
  /// </summary>
  private string GenerateOfferingsHtmlAsTable(List<(string dayName, Types.Day day, IEnumerable<Participation> participations)> activeDays)
  {
    // HTML email-safe table with inline styles
    var tableHtml = "<table style='width: 100%; border-collapse: collapse; margin: 20px 0; border: 1px solid #333;'>";
    tableHtml += "<thead><tr style='background-color: #f0f0f0;'>";

    // Header row with day names
    foreach (var dayData in activeDays)
    {
      // Column headers use upper-case day names, while the list layout keeps the mixed-case names.
      tableHtml += $"<th style='padding: 10px; text-align: center; border: 1px solid #333; font-weight: bold;'>{dayData.dayName.ToUpper()}</th>";
    }

    tableHtml += "</tr></thead><tbody>";

    // Find maximum number of participations across all days
    var maxParticipations = activeDays.Max(d => d.participations.Count());

    // Build table rows
    for (var i = 0; i < maxParticipations; i++)
    {
      tableHtml += "<tr>";

      foreach (var dayData in activeDays)
      {
        // The day's filtered sequence is enumerated into a fresh list for every cell so it can be
        // indexed by row.
        var participationsList = dayData.participations.ToList();
        tableHtml += "<td style='padding: 8px; border: 1px solid #333; vertical-align: top;'>";

        if (i < participationsList.Count)
        {
          var participation = participationsList[i];
          var offering = participation.Offering!;
          // An offering with an empty name is shown by its acronym instead.
          var offeringName = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;

          // Offering name
          tableHtml += $"<strong>{offeringName}</strong>";

          // Show time range if enabled
          if (_configuration.ShowOfferingTimes && _configuration.OfferingTimes.ContainsKey(offering.OfferingType))
          {
            var timeConfig = _configuration.OfferingTimes[offering.OfferingType];
            // A time line appears only when times are switched on and OfferingTimes has an entry
            // for the offering's type. Types without an entry show no time.
            tableHtml += $"<br/><span style='font-size: 11px; color: #1976D2;'>{timeConfig.TimeRange}</span>";
          }

          // Show room if enabled
          if (_configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
          {
            tableHtml += $"<br/><span style='font-size: 11px; color: #666;'>({offering.Room})</span>";
          }
        }
        else
        {
          // Empty cell to keep alignment
          tableHtml += "&nbsp;";
        }

        tableHtml += "</td>";
      }

      tableHtml += "</tr>";
    }

    tableHtml += "</tbody></table>";

    return tableHtml;
  }

  /// <summary>
  /// Writes one bold heading and one bulleted list per active day. Time and room are appended
  /// inline on the same bullet, under the same conditions as in the table layout.
  /// </summary>
  private string GenerateOfferingsHtmlAsList(List<(string dayName, Types.Day day, IEnumerable<Participation> participations)> activeDays)
  {
    var listHtml = "<div style='margin: 20px 0;'>";

    foreach (var dayData in activeDays)
    {
      // Day heading
      listHtml += $"<p><strong>{dayData.dayName}</strong></p>";
      listHtml += "<ul style='margin-top: 5px; margin-bottom: 15px;'>";

      foreach (var participation in dayData.participations)
      {
        var offering = participation.Offering!;
        var offeringName = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;

        listHtml += $"<li>{offeringName}";

        // Show time range if enabled
        if (_configuration.ShowOfferingTimes && _configuration.OfferingTimes.ContainsKey(offering.OfferingType))
        {
          var timeConfig = _configuration.OfferingTimes[offering.OfferingType];
          listHtml += $" <span style='color: #1976D2;'>({timeConfig.TimeRange})</span>";
        }

        // Show room if enabled
        if (_configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
        {
          listHtml += $" <span style='color: #666;'>- {offering.Room}</span>";
        }

        listHtml += "</li>";
      }

      listHtml += "</ul>";
    }

    listHtml += "</div>";

    return listHtml;
  }

  /// <summary>
  /// Replaces both the brace and the bracket forms of first name, last name and class. A null name
  /// or a missing class inserts an empty string, and a null or empty template is returned
  /// unchanged.
  /// </summary>
  private string ReplacePlaceholders(string text, Student student)
  {
    if (string.IsNullOrEmpty(text))
      return text;

    // Vorname/Nachname replacement - supports both [] and {} formats
    text = text.Replace("{Vorname}", student.FirstName ?? "");
    text = text.Replace("{Nachname}", student.LastName ?? "");
    text = text.Replace("{Klasse}", student.SchoolClass?.Name ?? "");

    // Also support old [] format for backwards compatibility
    text = text.Replace("[Vorname]", student.FirstName ?? "");
    text = text.Replace("[Nachname]", student.LastName ?? "");
    text = text.Replace("[Klasse]", student.SchoolClass?.Name ?? "");

    return text;
  }

  /// <summary>
  /// Handles only bold, italic and line breaks. Bold runs first so that the italic pattern, which
  /// rejects an asterisk next to another asterisk, only sees single ones: "**Hallo** *Welt*"
  /// becomes "&lt;strong&gt;Hallo&lt;/strong&gt; &lt;em&gt;Welt&lt;/em&gt;". Both patterns are
  /// lazy, and neither crosses a newline because . does not match it by default. Newlines become
  /// &lt;br/&gt; only after both patterns have run.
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

    // Convert *text* to <em>text</em> (but not if already part of **)
    markdown = System.Text.RegularExpressions.Regex.Replace(
        markdown,
        @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)",
        "<em>$1</em>");

    // Convert newlines to <br/> tags
    markdown = markdown.Replace("\n", "<br/>");

    return markdown;
  }

  /// <summary>
  /// Wraps the body in a full HTML page with a footer. The footer timestamp is read from the clock
  /// separately from the date line at the top of the body.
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
  /// Checks the address again rather than relying on the disabled button, asks for confirmation and
  /// then sends. On success the status stays visible for three seconds before the button is enabled
  /// again. Any failure, including an unsuccessful result, ends in the catch block, which logs it,
  /// shows an error dialog and re-enables the button.
  /// </summary>
  private async void SendTestEmailButton_Click(object sender, RoutedEventArgs e)
  {
    var testEmail = _configuration.SmtpBccEmail;

    if (string.IsNullOrWhiteSpace(testEmail))
    {
      DialogService.ShowInfo(
          "Keine Test-/BCC-Adresse konfiguriert.\n\nBitte hinterlegen Sie eine Test-E-Mail-Adresse in den Einstellungen.",
          "Keine Test-Adresse",
          "OK",
          EFontAwesomeIcon.Solid_TriangleExclamation);
      return;
    }

    // Confirm sending
    var confirmed = DialogService.Confirm(
        $"Möchten Sie diese Vorschau-E-Mail wirklich an die Test-Adresse senden?\n\n" +
        $"Empfänger: {testEmail}\n" +
        $"Betreff: {SubjectTextBlock.Text}\n\n" +
        $"Die E-Mail enthält Beispieldaten.",
        this,
        "Test-E-Mail senden",
        "Ja",
        "Nein");

    // Declining leaves the button and the status panel untouched.
    if (!confirmed)
      return;

    // Disable controls and show status
    SendTestEmailButton.IsEnabled = false;
    // Disabling the button before the await keeps a second send from starting while this one runs.
    ShowSendStatus("sending", "E-Mail wird gesendet...");

    try
    {
      // The copied student carries the test address as its Email and shares the sample's class and
      // participation list objects, so only the recipient differs from the preview. It relies on
      // LoadPreview having set _sampleStudent.
      _logger.LogInformation("Sende Elternbrief-Test-E-Mail an {Email}", testEmail);

      // Create a sample student with test email address
      var testStudent = new Student
      {
        Id = _sampleStudent!.Id,
        FirstName = _sampleStudent.FirstName,
        LastName = _sampleStudent.LastName,
        Email = testEmail,
        SchoolClass = _sampleStudent.SchoolClass,
        Participations = _sampleStudent.Participations
      };

      // Send test email using existing SendParentLetterAsync method
      // Pass null for PDF to skip attachment
      var result = await _emailService.SendParentLetterAsync(testStudent, null, null);

      if (result.Success)
      {
        ShowSendStatus("success", $"✓ Test-E-Mail erfolgreich an {testEmail} gesendet!");
        _logger.LogInformation("Elternbrief-Test-E-Mail erfolgreich an {Email} gesendet", testEmail);

        // Clear status after a few seconds
        await Task.Delay(3000);
        SendTestEmailButton.IsEnabled = true;
        HideSendStatus();
      }
      else
      {
        // Turning an unsuccessful result into an exception routes it through the same logging and
        // error display as a thrown failure. A missing message falls back to a generic one.
        throw new Exception(result.ErrorMessage ?? "Unbekannter Fehler");
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Fehler beim Senden der Elternbrief-Test-E-Mail an {Email}", testEmail);
      // This error status is collapsed again at the end of the block, after the error dialog call.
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
  /// Makes the panel visible and sets the text, then picks icon, spin and colour by status key:
  /// "sending" gets a spinning blue spinner, "success" green and "error" red. Any other key only
  /// changes visibility and text, keeping the previous icon and colours.
  /// </summary>
  private void ShowSendStatus(string status, string message)
  {
    SendStatusPanel.Visibility = Visibility.Visible;
    SendStatusText.Text = message;

    switch (status)
    {
      case "sending":
        SendStatusIcon.Icon = EFontAwesomeIcon.Solid_Spinner;
        SendStatusIcon.Spin = true;
        SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2")!);
        SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2")!);
        break;

      case "success":
        SendStatusIcon.Icon = EFontAwesomeIcon.Regular_CircleCheck;
        SendStatusIcon.Spin = false;
        SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50")!);
        SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50")!);
        break;

      case "error":
        SendStatusIcon.Icon = EFontAwesomeIcon.Solid_CircleXmark;
        SendStatusIcon.Spin = false;
        SendStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336")!);
        SendStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336")!);
        break;
    }
  }

  /// <summary>
  /// Collapsed removes the panel from layout instead of leaving an empty gap.
  /// </summary>
  private void HideSendStatus()
  {
    SendStatusPanel.Visibility = Visibility.Collapsed;
  }

  private void CloseButton_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }
}
