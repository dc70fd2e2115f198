/*
 * Emails one shared PDF with a fixed HTML body to each recipient whose address is valid, one after
 * another, and shows each row's progress in the grid. The constructor checks its inputs, resets
 * every recipient's status and binds the collection to the grid. Clicking Send disables the button
 * and runs a single sequential pass: each row's status flags and colour change, the success or
 * error counter goes up, and the progress bar advances. A summary is then shown. Closing reports
 * success only if at least one mail went out. In test mode, this class changes only the texts it
 * displays.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GTP.Config;
using GTP.Extensions;
using GTP.Models;
using GTP.Services;
using Microsoft.Extensions.Logging;

namespace GTP.Dialogs;

/// <summary>
/// Dialog zum Versand der Elterndokumente (Einwilligung, Widerruf, DSGVO) per E-Mail
/// an alle Erziehungsberechtigten.
/// </summary>
public partial class SendParentDocumentsEmailDialog : Window
{
    private readonly ObservableCollection<EmailRecipient> _recipients;
    private readonly IEmailService _emailService;
    private readonly ILogger _logger;
    private readonly Configuration _configuration;
    private readonly bool _isTestMode;
    private readonly string? _testModeEmail;
    private readonly byte[] _pdfAttachment;

    private readonly string _pdfFileName;

    /// <summary>
    /// Both counters only ever grow. Send is disabled after the first click, so they count exactly
    /// one sending pass.
    /// </summary>
    private int _successCount = 0;
    private int _errorCount = 0;

    private const string EmailSubject = "Elterndokumente zur Online-Anmeldung Ganztagsangebote";

    /// <summary>
    /// Only the {datum} token is replaced in this class. The [Vorname] and [Nachname] placeholders
    /// are passed unchanged to SendPdfToParentAsync.
    /// </summary>
    private const string EmailBodyTemplate = @"
<div>
  <p style='text-align: right; color: #666; font-size: 11px;'>{datum}</p>
  <p>Sehr geehrte Eltern von [Vorname] [Nachname],</p>
  <p>anbei erhalten Sie die drei rechtlichen Dokumente zur Online-Anmeldung der Ganztagsangebote:</p>
  <ul>
    <li><strong>Einwilligungserklärung</strong> (bitte ausdrucken, ausfüllen und unterschrieben bei der Schule abgeben),</li>
    <li><strong>Widerrufsbelehrung</strong> mit Musterformular,</li>
    <li><strong>Elterninformation nach Art. 13 DSGVO</strong>.</li>
  </ul>
  <p>Die Dokumente liegen diesem E-Mail als ein gemeinsames PDF bei. Bitte drucken Sie die Einwilligungserklärung aus und geben Sie sie unterschrieben im Sekretariat ab. Die Widerrufsbelehrung und die Datenschutzinformation können Sie digital aufbewahren.</p>
  <p style='margin-top: 20px;'>Mit freundlichen Grüßen<br/>Ihre Schulleitung</p>
</div>";

    /// <summary>
    /// Initialisiert den Versand-Dialog für Elterndokumente.
    /// </summary>
    public SendParentDocumentsEmailDialog(
        ObservableCollection<EmailRecipient> recipients,
        IEmailService emailService,
        ILogger logger,
        Configuration configuration,
        bool isTestMode,
        string? testModeEmail,
        byte[] pdfAttachment,
        string pdfFileName)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _isTestMode = isTestMode;
        _testModeEmail = testModeEmail;
        _pdfAttachment = pdfAttachment ?? throw new ArgumentNullException(nameof(pdfAttachment));
        // A null, empty or whitespace-only name falls back to the default file name.
        _pdfFileName = string.IsNullOrWhiteSpace(pdfFileName) ? "Elterndokumente.pdf" : pdfFileName;

        // A null collection becomes an empty one, so the summary reads zero recipients and a Send
        // click stops at the no-valid-address message.
        _recipients = recipients ?? new ObservableCollection<EmailRecipient>();

        InitializeDialog();
    }

    /// <summary>
    /// Richtet die Dialog-UI ein (Status-Initialisierung, Grid, Zusammenfassung).
    /// </summary>
    private void InitializeDialog()
    {
        foreach (var recipient in _recipients)
        {
            recipient.SetInitialStatus();
        }

        RecipientsGrid.ItemsSource = _recipients;

        UpdateSummary();

        // The size text comes from FormatBytes, so a 2,400,000-byte PDF is shown as about 2.3 MB.
        AttachmentInfoText.Text =
            $"Anhang: {_pdfFileName} ({FormatBytes(_pdfAttachment.Length)}) — enthält alle drei Dokumente (04 Einwilligung, 05 Widerruf, 06 Datenschutzinformation).";
        AttachmentInfoPanel.Visibility = Visibility.Visible;

        // Test-Modus-Anzeige setzen
        if (_isTestMode)
        {
            TestModeWarning.Visibility = Visibility.Visible;
            TestModeDescription.Text = $"Alle E-Mails werden nur an {_testModeEmail} gesendet!\n" +
                                      "Die echten Empfänger erhalten KEINE E-Mails.";
        }
    }

    /// <summary>
    /// Aktualisiert die Zusammenfassung (Anzahl Empfänger mit/ohne gültige E-Mail).
    /// </summary>
    private void UpdateSummary()
    {
        int total = _recipients.Count;
        int withValidEmail = _recipients.Count(r => r.HasValidEmail);
        // Every recipient without a valid address counts here. For example, 30 recipients of whom
        // 27 are valid give "30 Eltern-Empfänger bereit (3 ohne gültige E-Mail-Adresse)".
        int withoutEmail = total - withValidEmail;

        string summaryText = $"{total} Eltern-Empfänger bereit";
        if (withoutEmail > 0)
        {
            summaryText += $" ({withoutEmail} ohne gültige E-Mail-Adresse)";
        }
        if (_isTestMode)
        {
            summaryText += " - TEST-MODUS AKTIV";
        }

        SummaryTextBlock.Text = summaryText;
    }

    /// <summary>
    /// Sendet die Elterndokumente per E-Mail an alle Empfänger.
    /// </summary>
    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // This guard also makes sure that UpdateProgress is only ever called with a total greater
        // than zero.
        int recipientsWithValidEmail = _recipients.Count(r => r.HasValidEmail);
        if (recipientsWithValidEmail == 0)
        {
            DialogService.ShowInfo("Es sind keine gültigen E-Mail-Adressen vorhanden.",
                "Keine Empfänger",
                "OK",
                FontAwesome6.EFontAwesomeIcon.Regular_CircleUser);
            return;
        }

        // Disabling Send before the first await stops a second click from starting another pass
        // that would double the counters. The Close button stays usable and is relabelled.
        SendButton.IsEnabled = false;
        CloseButton.Content = "Schließen";

        SendProgressBar.Visibility = Visibility.Visible;

        await PerformEmailSending();

        ShowSummary();

        // After sending, Enter triggers Close instead of Send.
        SendButton.IsDefault = false;
        CloseButton.IsDefault = true;
    }

    /// <summary>
    /// Führt den eigentlichen E-Mail-Versand durch.
    /// </summary>
    private async Task PerformEmailSending()
    {
        // The list is taken once before the loop. Rows without a valid address are never touched
        // and keep the status set in InitializeDialog.
        var recipientsWithValidEmail = _recipients.Where(r => r.HasValidEmail).ToList();
        var totalItems = recipientsWithValidEmail.Count;
        var currentItem = 0;

        // The date is formatted once per pass as day.month.four-digit year, so every mail in the
        // pass carries the same date.
        var bodyHtml = EmailBodyTemplate.Replace("{datum}", DateTime.Now.ToString("dd.MM.yyyy"));

        foreach (var recipient in recipientsWithValidEmail)
        {
            // The row is marked as in progress before the awaited send, so the grid shows which
            // recipient is currently being handled.
            recipient.IsWaiting = false;
            recipient.IsProcessing = true;
            recipient.StatusText = "E-Mail wird gesendet...";
            recipient.StatusColor = "#1976D2";

            RecipientsGrid.ScrollIntoView(recipient);

            try
            {
                var result = await _emailService.SendPdfToParentAsync(
                    recipient.Student,
                    EmailSubject,
                    bodyHtml,
                    _pdfAttachment,
                    _pdfFileName);

                if (result.Success)
                {
                    recipient.IsProcessing = false;
                    recipient.IsSuccess = true;
                    recipient.StatusText = "Erfolgreich versendet";
                    recipient.StatusColor = "#4CAF50";
                    _successCount++;
                }
                else
                {
                    // A failed result is turned into an exception so that both failure paths share
                    // the catch block: the error is logged, the row turns red and the error
                    // counter goes up.
                    throw new Exception(result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Elterndokumente-Versand an {Name} ({Email})",
                    recipient.FirstName + " " + recipient.LastName, recipient.Email);

                recipient.IsProcessing = false;
                recipient.IsError = true;
                recipient.StatusText = $"Fehler: {ex.Message}";
                recipient.StatusColor = "#F44336";
                _errorCount++;
            }

            // Progress advances after success and after failure alike. For example, the third of
            // four recipients sets the bar to 75.
            currentItem++;
            UpdateProgress(currentItem, totalItems);

            // The short pause between sends also lets the UI render the updated row before the
            // next recipient starts.
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Aktualisiert die Fortschrittsanzeige.
    /// </summary>
    private void UpdateProgress(int current, int total)
    {
        var percentage = (double)current / total * 100;
        // The bar value is queued on the dispatcher rather than assigned directly.
        Dispatcher.BeginInvoke(() => SendProgressBar.Value = percentage);
    }

    /// <summary>
    /// Zeigt die Versand-Zusammenfassung an.
    /// </summary>
    private void ShowSummary()
    {
        SendProgressBar.Visibility = Visibility.Collapsed;

        SummaryPanel.Visibility = Visibility.Visible;
        // Each attempted recipient increments exactly one counter, so this total equals the number
        // of valid recipients. For example, 10 attempts with 2 failures read "8 von 10 E-Mail(s)
        // erfolgreich versendet (2 Fehler)" and switch the panel to orange.
        int totalSent = _successCount + _errorCount;
        var summaryText = $"{_successCount} von {totalSent} E-Mail(s) erfolgreich versendet";
        if (_errorCount > 0)
        {
            summaryText += $" ({_errorCount} Fehler)";
            SummaryPanel.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF3E0"));
            SummaryPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9800"));
        }

        if (_isTestMode)
        {
            summaryText += " (im Test-Modus)";
        }

        SummaryText.Text = summaryText;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing before any send, or after a pass where every mail failed, yields false. Any
        // single success yields true.
        DialogResult = _successCount > 0;
        Close();
    }

    /// <summary>
    /// Formatiert eine Bytezahl für die Anzeige (z.B. "1.2 MB").
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // The thresholds are binary, and values use one decimal place in the current culture. For
        // example, 1536 bytes gives 1.5 KB, and 1023 gives "1023 Bytes".
        if (bytes < 1024) return $"{bytes} Bytes";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / 1024.0 / 1024.0:F1} MB";
    }
}
