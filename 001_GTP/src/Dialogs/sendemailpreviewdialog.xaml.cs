/*
 * Lists parent-letter recipients in a grid and, after confirmation, renders one PDF letter per
 * recipient with a valid address and sends it through IEmailService, one recipient at a time. Each
 * recipient object's status properties change as it moves through PDF creation, sending and
 * success or error, and the grid shows them through binding. Success and error counters kept on
 * the dialog feed the final summary panel and the DialogResult set on close. Test mode only
 * changes the texts shown here; the send call receives no redirect address from this class.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using FontAwesome6;
using GTP.Config;
using GTP.Extensions;
using GTP.Models;
using GTP.Printer;
using GTP.Services;
using Microsoft.Extensions.Logging;

namespace GTP.Dialogs
{
    /// <summary>
    /// Dialog zur Vorschau und zum Versand von E-Mails an Eltern.
    /// Zeigt die Empfängerliste mit Status-Updates in Echtzeit.
    /// </summary>
    public partial class SendEmailPreviewDialog : Window
    {
        /// <summary>
        /// Owned by the caller and bound as the grid's ItemsSource; the dialog changes the status
        /// properties of these same objects while sending.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<EmailRecipient> _recipients;
        private readonly IEmailService _emailService;
        private readonly ILogger _logger;
        private readonly Configuration _configuration;
        private readonly bool _isTestMode;
        private readonly string _testModeEmail;
        /// <summary>
        /// Each processed recipient adds to exactly one of these during the single send run;
        /// ShowSummary and CloseButton_Click read them afterwards.
        /// </summary>
        private int _successCount = 0;
        private int _errorCount = 0;

        public SendEmailPreviewDialog(
            System.Collections.ObjectModel.ObservableCollection<EmailRecipient> recipients,
            IEmailService emailService,
            ILogger logger,
            Configuration configuration,
            bool isTestMode,
            string testModeEmail)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            _recipients = recipients ?? throw new ArgumentNullException(nameof(recipients));
            _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _isTestMode = isTestMode;
            _testModeEmail = testModeEmail;

            InitializeDialog();
        }

        /// <summary>
        /// Initialisiert den Dialog.
        /// </summary>
        private void InitializeDialog()
        {
            // Initialisiere initialen Status für alle Empfänger
            foreach (var recipient in _recipients)
            {
                // This runs before the collection is bound, so the grid first shows every row in
                // its initial status.
                recipient.SetInitialStatus();
            }

            // Setze Empfängerliste
            RecipientsGrid.ItemsSource = _recipients;

            // Update Summary-Panel
            UpdateSummary();

            // Zeige Test-Modus-Warnung falls aktiv
            if (_isTestMode)
            {
                TestModeWarning.Visibility = Visibility.Visible;
                TestModeDescription.Text = $"Alle E-Mails werden nur an {_testModeEmail} gesendet!\n" +
                                          $"Die echten Empfänger erhalten KEINE E-Mails.";
            }
        }

        /// <summary>
        /// Aktualisiert die Zusammenfassung.
        /// </summary>
        private void UpdateSummary()
        {
            int totalCount = _recipients.Count;
            // Example: 10 recipients of which 8 have HasValidEmail true give "10 Elternbrief(e)
            // mit PDF-Anhang bereit (2 ohne gültige E-Mail-Adresse)"; the total counts all rows,
            // not only those that will be sent.
            int validCount = _recipients.Count(r => r.HasValidEmail);
            int invalidCount = totalCount - validCount;

            string summaryText = $"{totalCount} Elternbrief(e) mit PDF-Anhang bereit";
            if (invalidCount > 0)
            {
                summaryText += $" ({invalidCount} ohne gültige E-Mail-Adresse)";
            }

            if (_isTestMode)
            {
                summaryText += " - TEST-MODUS AKTIV";
            }

            SummaryTextBlock.Text = summaryText;
        }

        /// <summary>
        /// Sendet die E-Mails.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Prüfe ob Empfänger mit gültigen E-Mail-Adressen vorhanden sind
            int validRecipientsCount = _recipients.Count(r => r.HasValidEmail);
            // Returning here leaves the buttons and progress bar untouched, and it guarantees
            // UpdateProgress never divides by a zero total.
            if (validRecipientsCount == 0)
            {
                DialogService.ShowInfo(
                    "Es sind keine gültigen E-Mail-Adressen vorhanden.",
                    "Keine Empfänger",
                    "OK",
                    EFontAwesomeIcon.Solid_EnvelopesBulk);
                return;
            }

            // Bestätigung anfordern
            string message = $"Möchten Sie jetzt {validRecipientsCount} E-Mail(s) versenden?";
            if (_isTestMode)
            {
                message += $"\n\nTEST-MODUS: Alle E-Mails werden an {_testModeEmail} gesendet.\n" +
                          $"Die echten Empfänger erhalten keine E-Mails.";
            }

            // Passing this as the owner ties the confirmation to this dialog; declining leaves
            // everything as it was.
            if (!DialogService.ConfirmAction(
                message,
                this,
                "Elternbriefe versenden",
                ConfirmKind.Primary,
                "Senden",
                "Abbrechen",
                EFontAwesomeIcon.Solid_PaperPlane))
            {
                return;
            }

            // Deaktiviere Senden-Button während des Versands
            SendButton.IsEnabled = false;
            // Send was disabled just above and is never re-enabled, so the run happens once and
            // the counters cannot be added to twice; the second button is relabelled because from
            // now on it only closes.
            CloseButton.Content = "Schließen";
            SendProgressBar.Visibility = Visibility.Visible;

            // Sende E-Mails mit PDF-Anhang
            await PerformEmailSending();

            // Zeige Zusammenfassung
            ShowSummary();

            // Close-Button wird Standard-Button
            SendButton.IsDefault = false;
            // After the run, Enter triggers Close instead of the disabled Send button.
            CloseButton.IsDefault = true;
        }

        /// <summary>
        /// Führt den E-Mail-Versand durch.
        /// </summary>
        private async Task PerformEmailSending()
        {
            // ToList takes a snapshot, so the total and the loop agree; rows without a valid
            // address are skipped and keep their initial status.
            var validRecipients = _recipients.Where(r => r.HasValidEmail).ToList();
            int totalItems = validRecipients.Count;
            int currentItem = 0;

            // Hole LicenceOwner aus Konfiguration
            string licenceOwner = _configuration.LicenceOwner ?? "Ganztagsplaner";

            // Recipients are handled strictly one after another; each await resumes on the UI
            // thread, which is why recipient properties and grid calls are set directly in this
            // loop.
            foreach (var recipient in validRecipients)
            {
                // Markiere als "wird verarbeitet"
                recipient.IsWaiting = false;
                // These flags and StatusColor drive the row's look; the hex colour is bound as the
                // Foreground of the Status cell.
                recipient.IsProcessing = true;
                recipient.StatusText = "PDF wird erstellt...";
                recipient.StatusColor = "#1976D2";

                // Scrolle zur aktuellen Zeile
                RecipientsGrid.ScrollIntoView(recipient);

                // PDF creation and sending share one try, so a failure at any step marks only this
                // recipient as failed and the loop continues with the next one.
                try
                {
                    // 1. PDF generieren
                    recipient.StatusText = "PDF wird generiert...";
                    
                    // A single-student list makes LetterToParentsPrinter produce the letter for
                    // this recipient only; the licence owner falls back to "Ganztagsplaner" when
                    // the configuration has none.
                    var students = new System.Collections.Generic.List<GTP.Entities.Student> { recipient.Student };
                    var printer = new LetterToParentsPrinter(_configuration, students, licenceOwner, false);
                    
                    var document = printer.Print(GTPOrientation.PORTRAIT);
                    // The MigraDoc document is rendered in memory and saved to a MemoryStream
                    // below; no file is written.
                    var renderer = new PdfDocumentRenderer(true);
                    renderer.Document = document;
                    renderer.RenderDocument();
                    
                    // PDF als Byte-Array
                    byte[] pdfBytes;
                    using (var stream = new System.IO.MemoryStream())
                    {
                        // False keeps Save from closing the stream; the bytes are copied out with
                        // ToArray before the using block disposes it.
                        renderer.PdfDocument.Save(stream, false);
                        pdfBytes = stream.ToArray();
                    }

                    // Dateiname für PDF: Elternbrief_Vorname_Nachname.pdf
                    string pdfFileName = $"Elternbrief_{recipient.FirstName}_{recipient.LastName}.pdf";

                    // 2. E-Mail mit Anhang senden
                    recipient.StatusText = "E-Mail wird gesendet...";
                    
                    // The attachment name comes from the recipient's names, so Anna Muster gives
                    // Elternbrief_Anna_Muster.pdf; the call receives the student and the PDF, not
                    // a target address.
                    var result = await _emailService.SendParentLetterAsync(
                        recipient.Student,
                        pdfBytes,
                        pdfFileName);

                    // An unsuccessful result is turned into an exception so it takes the same
                    // catch path as rendering errors; its ErrorMessage then appears in the status
                    // as "Fehler: ...".
                    if (result.Success)
                    {
                        // Erfolg
                        recipient.IsProcessing = false;
                        recipient.IsSuccess = true;
                        recipient.StatusText = "Erfolgreich versendet";
                        recipient.StatusColor = "#4CAF50";
                        _successCount++;

                        _logger.LogInformation("Elternbrief-E-Mail mit PDF erfolgreich versendet an {Name} ({Email})", 
                            recipient.FirstName + " " + recipient.LastName, recipient.Email);
                    }
                    else
                    {
                        // E-Mail-Fehler
                        throw new Exception(result.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    // Fehler
                    _logger.LogError(ex, "Fehler beim E-Mail-Versand an {Name} ({Email})", 
                        recipient.FirstName + " " + recipient.LastName, recipient.Email);
                    // The exception is logged with the recipient's name and address before the row
                    // is marked red and counted as an error.
                    recipient.IsProcessing = false;
                    recipient.IsError = true;
                    recipient.StatusText = $"Fehler: {ex.Message}";
                    recipient.StatusColor = "#F44336";
                    _errorCount++;
                }

                // Update Progress
                currentItem++;
                // Progress counts successes and failures alike, so with 4 valid recipients the bar
                // shows 25, 50, 75 and 100; a 100 ms pause then follows every recipient, the last
                // one included.
                UpdateProgress(currentItem, totalItems);

                // Kleine Verzögerung zwischen E-Mails (Anti-Spam)
                await Task.Delay(100);
            }
        }
        
        /// <summary>
        /// Aktualisiert den Fortschrittsbalken.
        /// </summary>
        private void UpdateProgress(int current, int total)
        {
            // The cast to double avoids integer division, so 3 of 4 gives 75.0 rather than 0;
            // total is never zero because sending only starts with at least one valid recipient.
            var percentage = (double)current / total * 100.0;
            // BeginInvoke queues the update on the dispatcher instead of setting the value
            // synchronously.
            Dispatcher.BeginInvoke(() =>
            {
                SendProgressBar.Value = percentage;
            });
        }

        /// <summary>
        /// Zeigt die Versand-Zusammenfassung an.
        /// </summary>
        private void ShowSummary()
        {
            SendProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;

            // Every sent recipient lands in exactly one counter, so this sum equals the number of
            // valid recipients at send time.
            int totalCount = _successCount + _errorCount;
            string summaryText = $"{_successCount} von {totalCount} Elternbrief(e) mit PDF erfolgreich versendet";
            
            // The panel switches to the orange colours only when there are errors; otherwise it
            // keeps the green colours set in the XAML.
            if (_errorCount > 0)
            {
                summaryText += $" ({_errorCount} Fehler)";
                // Ändere Farbe zu Warnung wenn Fehler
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

        /// <summary>
        /// Schließt den Dialog.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // True only when at least one letter went out; closing before sending, or after a run
            // with only failures, gives false.
            DialogResult = _successCount > 0;
            Close();
        }
    }
}
