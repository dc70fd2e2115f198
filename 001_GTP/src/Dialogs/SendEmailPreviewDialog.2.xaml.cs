/*
 * Runs a window that emails each parent letter as a PDF attachment. The constructor stores the
 * recipients and services, resets every row's status and binds the collection to the grid. The
 * send button then takes the recipients with a valid address one at a time: it prints a document
 * for that student alone, renders it to bytes and hands it to the email service. Each row's status
 * properties change as it moves through these steps. Two counters collect successes and failures
 * for the closing summary and the dialog result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GTP.Config;
using GTP.Extensions;
using GTP.Models;
using GTP.Printer;
using GTP.Services;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;

namespace GTP.Dialogs
{
    /// <summary>
    /// Dialog für den Versand von Elternbriefen per E-Mail mit PDF-Anhang.
    /// </summary>
    public partial class SendEmailPreviewDialog : Window
    {
        /// <summary>
        /// The caller's collection itself is stored and bound to the grid, so status changes made
        /// while sending show up in that row.
        /// </summary>
        private readonly ObservableCollection<EmailRecipient> _recipients;
        private readonly IEmailService _emailService;
        private readonly ILogger _logger;
        private readonly Configuration _configuration;
        private readonly bool _isTestMode;
        private readonly string _testModeEmail;
        /// <summary>
        /// Both counters grow by one per attempted recipient in PerformEmailSending. Their sum is
        /// the number attempted, and _successCount alone decides the dialog result.
        /// </summary>
        private int _successCount = 0;
        private int _errorCount = 0;

        public SendEmailPreviewDialog(
            ObservableCollection<EmailRecipient> recipients,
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
            // Within this class, _testModeEmail is only used for the warning text.
            _testModeEmail = testModeEmail;

            // Must run after InitializeComponent, because it uses the grid and text elements
            // defined there.
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            // Status bei allen Empfängern initialisieren
            foreach (var recipient in _recipients)
            {
                // Puts every row into its starting state before the grid shows it, including rows
                // without a valid address.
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
                TestModeDescription.Text = $"Alle E-Mails werden nur an {_testModeEmail} gesendet!\n"
                                         + "Die echten Empfänger erhalten KEINE E-Mails.";
            }
        }

        private void UpdateSummary()
        {
            var total = _recipients.Count;
            // Example: 10 recipients of which 7 have a valid address give "10 Elternbrief(e) mit
            // PDF-Anhang bereit (3 ohne gültige E-Mail-Adresse)".
            var validEmails = _recipients.Count(r => r.HasValidEmail);
            var invalidEmails = total - validEmails;

            var summary = $"{total} Elternbrief(e) mit PDF-Anhang bereit";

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

        /// <summary>
        /// Checks that there is something to send, switches the UI into sending mode and awaits the
        /// whole loop. It then makes Close the default button so that Enter ends the dialog.
        /// </summary>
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

            // PDF-Versand starten
            await PerformEmailSending();

            // Fertig-Modus
            ShowSummary();
            SendButton.IsDefault = false;
            CloseButton.IsDefault = true;
        }

        private async System.Threading.Tasks.Task PerformEmailSending()
        {
            // Rows without a valid address are skipped entirely. They keep their initial status
            // and count toward neither counter.
            var validRecipients = _recipients.Where(r => r.HasValidEmail).ToList();
            var totalItems = validRecipients.Count;
            var currentItem = 0;

            // Lizenznehmer aus der Config holen
            var licenceOwner = _configuration.LicenceOwner ?? "Ganztagsplaner";

            // Jeden Empfänger einzeln: PDF generieren → per E-Mail senden
            foreach (var recipient in validRecipients)
            {
                // Each row passes from waiting to processing, then to success or error. The status
                // text changes at every step so the grid shows where the row stands.
                recipient.IsWaiting = false;
                recipient.IsProcessing = true;
                recipient.StatusText = "PDF wird erstellt...";
                recipient.StatusColor = "#1976D2";

                // Aktuellen Empfänger im Grid sichtbar machen
                RecipientsGrid.ScrollIntoView(recipient);

                // A failure in printing, rendering or sending is caught for this recipient only,
                // so the remaining rows are still processed.
                try
                {
                    // PDF für diesen einzelnen Schüler generieren
                    recipient.StatusText = "PDF wird generiert...";

                    // The printer gets a list holding only this student, so each PDF contains a
                    // single letter.
                    var students = new System.Collections.Generic.List<GTP.Entities.Student> { recipient.Student };
                    var printer = new LetterToParentsPrinter(_configuration, students, licenceOwner);
                    var document = printer.Print(GTPOrientation.PORTRAIT);

                    // PDF in Byte-Array rendern
                    var renderer = new MigraDoc.Rendering.PdfDocumentRenderer(true);
                    // The document is rendered first and the resulting PdfDocument saved
                    // afterwards. Passing false to Save leaves the MemoryStream open, so ToArray
                    // can still read it.
                    renderer.Document = document;
                    renderer.RenderDocument();

                    byte[] pdfBytes;
                    using (var stream = new System.IO.MemoryStream())
                    {
                        renderer.PdfDocument.Save(stream, false);
                        pdfBytes = stream.ToArray();
                    }

                    // Example: FirstName "A" and LastName "B" give Elternbrief_A_B.pdf. The names
                    // are inserted as they are.
                    var fileName = $"Elternbrief_{recipient.FirstName}_{recipient.LastName}.pdf";

                    // E-Mail mit PDF senden
                    recipient.StatusText = "E-Mail wird gesendet...";

                    var result = await _emailService.SendParentLetterAsync(
                        recipient.Student,
                        pdfBytes,
                        fileName);

                    if (result.Success)
                    {
                        recipient.IsProcessing = false;
                        recipient.IsSuccess = true;
                        recipient.StatusText = "Erfolgreich versendet";
                        recipient.StatusColor = "#4CAF50";
                        _successCount++;

                        _logger.LogInformation(
                            "Elternbrief-E-Mail mit PDF erfolgreich versendet an {Name} ({Email})",
                            $"{recipient.FirstName} {recipient.LastName}",
                            recipient.Email);
                    }
                    else
                    {
                        // A failed result becomes an exception, so the catch block handles it like
                        // any thrown error and shows the service's message in the row.
                        throw new Exception(result.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Fehler beim E-Mail-Versand an {Name} ({Email})",
                        $"{recipient.FirstName} {recipient.LastName}",
                        recipient.Email);

                    recipient.IsProcessing = false;
                    recipient.IsError = true;
                    recipient.StatusText = $"Fehler: {ex.Message}";
                    recipient.StatusColor = "#F44336";
                    _errorCount++;
                }

                // Progress counts processed rows whether they succeeded or not. Example: after the
                // 3rd of 4 rows the bar shows 75.
                currentItem++;
                UpdateProgress(currentItem, totalItems);

                // Kurze Pause für bessere Lesbarkeit
                await System.Threading.Tasks.Task.Delay(100);
            }
        }

        private void UpdateProgress(int current, int total)
        {
            // total is at least 1 here, because this is only called from inside the loop over an
            // existing item.
            var percentage = ((double)current / total) * 100;

            // BeginInvoke queues the value change on the window's dispatcher instead of setting it
            // directly.
            Dispatcher.BeginInvoke(new Func<double>(() =>
                SendProgressBar.Value = percentage));
        }

        private void ShowSummary()
        {
            SendProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;

            // total counts only attempted recipients, not the whole collection. Rows without a
            // valid address are left out.
            var total = _successCount + _errorCount;
            var summary = $"{_successCount} von {total} Elternbrief(e) mit PDF erfolgreich versendet";

            if (_errorCount > 0)
            {
                summary += $" ({_errorCount} Fehler)";
                // When there is at least one error, the panel gets a different background and
                // border. Otherwise it keeps its existing brushes.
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
        /// Reports true to the caller if at least one letter went out, even when others failed.
        /// Closing before sending, or with no success, reports false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Prüfen, ob irgendetwas versendet wurde
            DialogResult = _successCount > 0;
            Close();
        }
    }
}
