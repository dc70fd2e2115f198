/*
 * Runs a modal order form for a one-year licence. On construction it resolves its services and
 * reads the stored licence key to choose between a renewal with a fixed licensee and a new order
 * whose licensee the user types in; it then prefills the message box to match. Saved contact data
 * is loaded once the window has loaded. Every text or privacy-switch change reruns ValidateForm,
 * which alone decides whether the submit button is enabled and which status line is shown.
 * Submitting packs the trimmed fields into a dictionary, turns them into a renewal request for the
 * service and, on success, stores the contact data and closes with a true dialog result. The
 * isSubmitting flag is shared by the submit, cancel, keyboard and validation code to block a
 * second send or an early close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Extensions;
using GTP.Services;
using GTP.Entities;
using GTP.Licence;
using GTP.Utils;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using Serilog;
using FontAwesome6;
using FontAwesome6.Fonts;

namespace GTP.DialogWindows
{
    public partial class LicenseRenewalDialog : Window
    {
        /// <summary>
        /// Sends the order. It comes from the container when registered there and is otherwise
        /// created directly, so it is never null after construction.
        /// </summary>
        private readonly ILicenseRenewalService _licenseRenewalService;
        /// <summary>
        /// Source of the stored licence key and owner. It may be null, and the dialog then treats
        /// the installation as unlicensed.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Loads and saves the primary contact record. It may be null, and both contact methods
        /// then return without doing anything.
        /// </summary>
        private readonly IContactInformationService _contactService;
        /// <summary>
        /// Sent as the order type of every request; nothing in this class ever changes it.
        /// </summary>
        private string selectedLicenseType = "yearly"; // Immer yearly - auch für Verlängerung
        /// <summary>
        /// Starts as true but is always overwritten by LoadCurrentLicenseInfo: true when a readable
        /// licence key exists, false for no key, the evaluation key or an unreadable key. It picks
        /// the button label and the renewal flag of the request.
        /// </summary>
        private bool isRenewalOrder = true; // Immer Verlängerung (auch 1 Jahr nachbestellen = Verlängerung)
        /// <summary>
        /// True for the whole send in SubmitButton_Click. While it is set, validation keeps the
        /// submit button disabled, and cancel and Escape are ignored.
        /// </summary>
        private bool isSubmitting = false;
        
        public LicenseRenewalDialog()
        {
            InitializeComponent();
            
            this.ApplyThemeTitleBar();
            
            // Any exception while resolving services falls back to a directly created renewal
            // service and leaves the configuration and contact services null.
            try
            {
                // Versuche Services vom DI Container zu holen
                var serviceProvider = (Application.Current as App)?.ServiceProvider;
                // GetService returns null for an unregistered type, so the fallback yields a
                // renewal service even without a container or registration; the other two services
                // simply stay null in that case.
                _licenseRenewalService = serviceProvider?.GetService<ILicenseRenewalService>() ?? new LicenseRenewalService();
                _configurationService = serviceProvider?.GetService<IConfigurationService>();
                _contactService = serviceProvider?.GetService<IContactInformationService>();
            }
            catch
            {
                // Fallback: Erstelle Services ohne DI
                _licenseRenewalService = new LicenseRenewalService();
                // _configurationService und _contactService bleiben null
            }
            
            // Must run before the first validation, because it fills the licensee field and the
            // message and sets isRenewalOrder, all of which ValidateForm and the submit path read.
            LoadCurrentLicenseInfo();
            // Contact data is loaded asynchronously after the window is shown, so the fields may
            // fill in a moment later; each assignment raises TextChanged and revalidates the form.
            Loaded += async (s, e) => await LoadSavedContactDataAsync();
            // Sets the initial button and status state. A licensee filled in from the licence
            // already counts as started input, so a warning shows at once: with only the
            // institution set it reads "Bitte noch den Vornamen eintragen (mind. 2 Zeichen) (und 6
            // weitere Angaben)".
            ValidateForm();
        }
        
        /// <summary>
        /// Lädt aktuelle Lizenzinformationen aus der bestehenden Lizenz
        /// </summary>
        private void LoadCurrentLicenseInfo()
        {
            // The outer try covers the whole setup; the inner try further down handles only a
            // licence key that cannot be read.
            try
            {
                // Becomes true only once the key has been parsed and the fields filled; every
                // other route leaves it false and falls through to the test-version setup below.
                bool hasValidLicense = false;
                
                // Without a configuration service or configuration, this whole block is skipped
                // and the dialog behaves as for the test version.
                if (_configurationService?.Configuration != null)
                {
                    var config = _configurationService.Configuration;
                    var licenceKey = config.LicenceKey;
                    
                    // An empty key and the evaluation marker string both count as having no
                    // purchased licence.
                    if (!string.IsNullOrEmpty(licenceKey) && licenceKey != "EVALUATION_LICENSE")
                    {
                        try
                        {
                            // Lizenzinformationen aus dem Licence-Key lesen
                            LicenceInformation licenceInfo = LicenceKeyReader.ReadKey(licenceKey);
                            
                            DateTime validUntil = licenceInfo.ValidUntil;
                            // Negative once the licence has expired; its TotalDays drives the
                            // three-way display below.
                            TimeSpan remaining = validUntil - DateTime.Now;
                            
                            // Echte, gültige Lizenz: Verlängerung - der Lizenznehmer wird
                            // aus der Konfiguration übernommen und ist nicht bearbeitbar.
                            hasValidLicense = true;
                            isRenewalOrder = true;
                            // The owner shown and sent comes from the configuration, not from the
                            // parsed key. A null owner falls back to a placeholder text, which
                            // then fills the licensee field and passes its length check.
                            string licenceOwner = config.LicenceOwner ?? "Nicht lizenziert";
                            
                            CurrentLicenseOwner.Text = licenceOwner;
                            InstitutionTextBox.Text = licenceOwner;
                            // Read-only so the licensee of a renewal cannot be edited, with the
                            // alternative background marking it as fixed. Setting Text above has
                            // already raised TextChanged, which hid the placeholder and ran
                            // validation.
                            InstitutionTextBox.IsReadOnly = true;
                            InstitutionTextBox.Background = (Brush)Application.Current.Resources["BackgroundAlternativeBrush"];
                            LicenseeHeaderText.Text = "Lizenznehmer (automatisch ausgefüllt)";
                            InstitutionInfoText.Visibility = Visibility.Visible;
                            InstitutionPlaceholder.Visibility = Visibility.Collapsed;
                            
                            // Catches its own exceptions, so a failure while building the message
                            // never stops the validity text below from being set.
                            AutoFillMessageWithLicenseInfo(licenceKey, licenceInfo);
                            
                            // Anzeige der verbleibenden Zeit
                            if (remaining.TotalDays > 18250) // > 50 Jahre
                            {
                                // 18250 days is 50 × 365, so a key valid beyond that is shown as
                                // permanent.
                                CurrentLicenseInfo.Text = "Dauerlizenz (läuft nie ab)";
                            }
                            else if (remaining.TotalDays > 0)
                            {
                                // Days are truncated, not rounded: 9.8 remaining days display as 9
                                // Tage verbleibend, and less than one day left shows 0.
                                CurrentLicenseInfo.Text = $"Gültig bis: {validUntil:dd.MM.yyyy} ({(int)remaining.TotalDays} Tage verbleibend)";
                            }
                            else
                            {
                                // Reached when remaining is zero or negative; the text gets a
                                // separate warning colour parsed from its hex string.
                                CurrentLicenseInfo.Text = $"Abgelaufen seit: {validUntil:dd.MM.yyyy}";
                                CurrentLicenseInfo.Foreground = new SolidColorBrush(
                                    (Color)ColorConverter.ConvertFromString("#D32F2F"));
                            }
                        }
                        catch (Exception licenseEx)
                        {
                            // Fehler beim Lesen des Lizenzschlüssels
                            CurrentLicenseInfo.Text = "Lizenzinformationen konnten nicht gelesen werden";
                            // Fallback: Als wären es Testlizenz-Daten behandeln
                            hasValidLicense = false;
                        }
                    }
                }
                
                // Covers no configuration, no key, the evaluation key and a key that failed to
                // parse. In the last case the read-error text set above is replaced by the
                // test-version text.
                if (!hasValidLicense)
                {
                    // Keine Lizenz oder nur Evaluation-Lizenz: Lizenzbestellung mit einzugebendem Lizenznehmer
                    isRenewalOrder = false;
                    CurrentLicenseOwner.Text = "Testversion aktiv";
                    CurrentLicenseInfo.Text = "Sie nutzen aktuell die 10-Tage Testversion";
                    CurrentLicenseInfo.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#FF9800"));
                    
                    // Institution ist bearbeitbar (Default-Styling)
                    InstitutionTextBox.Text = "";
                    // Editable, so the user must enter the licensee; the normal background and the
                    // visible placeholder mark it as an input field.
                    InstitutionTextBox.IsReadOnly = false;
                    InstitutionTextBox.Background = (Brush)Application.Current.Resources["BackgroundBrush"];
                    LicenseeHeaderText.Text = "Lizenznehmer (bitte eingeben)";
                    InstitutionInfoText.Visibility = Visibility.Collapsed;
                    InstitutionPlaceholder.Visibility = Visibility.Visible;
                    
                    AutoFillMessageForEvaluationLicense();
                    
                    // A second Loaded handler, added only in this branch, that moves focus to the
                    // licensee field once the window is shown.
                    this.Loaded += (s, e) =>
                    {
                InstitutionTextBox.Focus();
            };
                }
                
                // Buttons-Text nach Lizenztyp anpassen
                SubmitText.Text = isRenewalOrder ? "1-Jahres-Verlängerung beantragen" : "1-Jahres-Lizenz bestellen";
                
            }
            catch (Exception ex)
            {
                // Reached for exceptions not caught by the inner block. The licensee field is made
                // editable, and the message asks the user to add the licence details by hand.
                CurrentLicenseOwner.Text = "Fehler beim Laden";
                CurrentLicenseInfo.Text = $"Fehler: {ex.Message}";
                
                // Bei Fehler: Institution bearbeitbar machen
                InstitutionTextBox.IsReadOnly = false;
                InstitutionTextBox.Background = (Brush)Application.Current.Resources["BackgroundBrush"];
                LicenseeHeaderText.Text = "Lizenznehmer (bitte eingeben)";
                InstitutionInfoText.Visibility = Visibility.Collapsed;
                InstitutionPlaceholder.Visibility = Visibility.Visible;
                
                AutoFillMessageForError(ex.Message);
            }
        }
        
        /// <summary>
        /// Automatische Vorausfüllung der Nachricht mit aktuellen Lizenzinformationen
        /// </summary>
        private void AutoFillMessageWithLicenseInfo(string licenseKey, dynamic licenseInfo)
        {
            try
            {
                // licenseInfo is dynamic, so every member access below is bound at run time. A
                // missing member throws, the catch swallows it, and the message box keeps its
                // earlier text.
                var messageBuilder = new StringBuilder();
                
                messageBuilder.AppendLine("=== AUTOMATISCH GENERIERTE LIZENZINFORMATIONEN ===");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("AKTUELLE LIZENZ:");
                messageBuilder.AppendLine($"Lizenznehmer: {licenseInfo.LicenceOwner}");
                messageBuilder.AppendLine($"Produktname: {licenseInfo.Product}");
                messageBuilder.AppendLine($"Version: {licenseInfo.Version}");
                // The expiry is written with its time of day here, while the status display above
                // shows only the date.
                messageBuilder.AppendLine($"Gültig bis: {licenseInfo.ValidUntil:dd.MM.yyyy HH:mm:ss}");
                messageBuilder.AppendLine();
                
                // Zusätzliche Informationen für Verlängerung
                DateTime validUntil = licenseInfo.ValidUntil;
                // Uses the same arithmetic and 18250-day threshold as LoadCurrentLicenseInfo,
                // recomputed so that this method depends only on its arguments.
                TimeSpan remaining = validUntil - DateTime.Now;
                
                messageBuilder.AppendLine("VERLÄNGERUNGSINFORMATIONEN:");
                if (remaining.TotalDays > 18250) // Dauerlizenz
                {
                    messageBuilder.AppendLine("Hinweis: Dauerlizenz erkannt - neue Lizenz kann sofort aktiviert werden");
                }
                else if (remaining.TotalDays > 0)
                {
                    messageBuilder.AppendLine($"Verbleibende Laufzeit: {(int)remaining.TotalDays} Tage");
                    // The suggested start is the day after expiry: a licence ending in three days
                    // gives a start in four days.
                    messageBuilder.AppendLine($"Neue Lizenz sollte beginnen ab: {validUntil.AddDays(1):dd.MM.yyyy}");
                }
                else
                {
                    // For an expired licence TotalDays is negative and truncated toward zero: −3.7
                    // days becomes −3, and Math.Abs prints 3.
                    messageBuilder.AppendLine($"Lizenz ist seit {Math.Abs((int)remaining.TotalDays)} Tagen abgelaufen");
                    messageBuilder.AppendLine($"Neue Lizenz kann sofort aktiviert werden");
                }
                
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("LIZENZSCHLÜSSEL (für Support-Zwecke):");
                // The full licence key becomes part of the message text, which is later sent as
                // the request's message.
                messageBuilder.AppendLine($"{licenseKey}");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("=== ENDE AUTOMATISCHE INFORMATIONEN ===");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("Zusätzliche Nachricht (optional):");
                
                MessageTextBox.Text = messageBuilder.ToString();
                // Placing the caret at the end with no selection lets the user type straight after
                // the final prompt line.
                MessageTextBox.SelectionStart = MessageTextBox.Text.Length;
                MessageTextBox.SelectionLength = 0;
            }
            catch (Exception ex)
            {
                // Fehler bei Auto-Vorausfüllung ignorieren
                System.Diagnostics.Debug.WriteLine($"Fehler bei Auto-Vorausfüllung: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Automatische Vorausfüllung der Nachricht für Evaluation-Lizenz-Nutzer
        /// </summary>
        private void AutoFillMessageForEvaluationLicense()
        {
            try
            {
                // Fixed text apart from the current local timestamp, since no licence data exists
                // in this case.
                var messageBuilder = new StringBuilder();
                
                messageBuilder.AppendLine("=== TESTLIZENZ-VERLÄNGERUNG ===");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("AKTUELLER STATUS:");
                messageBuilder.AppendLine($"Nutzt aktuell die 10-Tage Testversion");
                messageBuilder.AppendLine($"Anfrage gestellt am: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("GEWÜNSCHTE VERLÄNGERUNG:");
                messageBuilder.AppendLine("1-Jahres-Lizenz (299€)");
                messageBuilder.AppendLine("Neue Lizenz kann sofort nach Zahlungseingang aktiviert werden");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("=== ENDE AUTOMATISCHE INFORMATIONEN ===");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("Zusätzliche Nachricht (optional):");
                
                MessageTextBox.Text = messageBuilder.ToString();
                MessageTextBox.SelectionStart = MessageTextBox.Text.Length;
                MessageTextBox.SelectionLength = 0;
            }
            catch (Exception ex)
            {
                // Fehler bei Auto-Vorausfüllung ignorieren
                System.Diagnostics.Debug.WriteLine($"Fehler bei Auto-Vorausfüllung für Evaluation-Lizenz: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Automatische Vorausfüllung der Nachricht bei Fehlern
        /// </summary>
        private void AutoFillMessageForError(string errorMessage)
        {
            try
            {
                var messageBuilder = new StringBuilder();
                
                messageBuilder.AppendLine("=== FEHLER BEIM LADEN DER LIZENZINFORMATIONEN ===");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("FEHLERSTATUS:");
                messageBuilder.AppendLine($"Lizenzinformationen konnten nicht geladen werden");
                // The exception message is copied in verbatim so it travels with the order.
                messageBuilder.AppendLine($"Fehlerdetails: {errorMessage}");
                messageBuilder.AppendLine($"Anfrage gestellt am: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("GEWÜNSCHTE VERLÄNGERUNG:");
                messageBuilder.AppendLine("1-Jahres-Lizenz (299€)");
                messageBuilder.AppendLine("Bitte prüfen Sie manuell den aktuellen Lizenzstatus");
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("=== ENDE AUTOMATISCHE INFORMATIONEN ===");
                messageBuilder.AppendLine();
                // Unlike the other prefills, this closing prompt asks the user to supply the
                // licence details by hand.
                messageBuilder.AppendLine("Zusätzliche Nachricht (bitte aktuelle Lizenzinformationen ergänzen):");
                
                MessageTextBox.Text = messageBuilder.ToString();
                MessageTextBox.SelectionStart = MessageTextBox.Text.Length;
                MessageTextBox.SelectionLength = 0;
            }
            catch (Exception ex)
            {
                // Fehler bei Auto-Vorausfüllung ignorieren
                System.Diagnostics.Debug.WriteLine($"Fehler bei Auto-Vorausfüllung für Fehlerfall: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Lädt gespeicherte Kontaktdaten und füllt die Felder
        /// </summary>
        private async Task LoadSavedContactDataAsync()
        {
            try
            {
                // Without a contact service nothing is prefilled, and the form stays blank.
                if (_contactService == null) return;

                // No ConfigureAwait is used, so the method resumes on the UI thread it started on
                // from the Loaded handler, and the text box assignments below run on that thread.
                var savedData = await _contactService.GetPrimaryContactInformationAsync();
                
                if (savedData != null)
                {
                    // Only non-blank saved values overwrite a field, so blank entries never wipe
                    // text the user has already typed; each assignment raises TextChanged and
                    // revalidates the form.
                    if (!string.IsNullOrWhiteSpace(savedData.FirstName))
                        FirstNameTextBox.Text = savedData.FirstName;
                    
                    if (!string.IsNullOrWhiteSpace(savedData.LastName))
                        LastNameTextBox.Text = savedData.LastName;
                    
                    if (!string.IsNullOrWhiteSpace(savedData.Email))
                        EmailTextBox.Text = savedData.Email;
                    
                    if (!string.IsNullOrWhiteSpace(savedData.Street))
                        StreetTextBox.Text = savedData.Street;
                    
                    if (!string.IsNullOrWhiteSpace(savedData.ZipCode))
                        ZipCodeTextBox.Text = savedData.ZipCode;
                    
                    if (!string.IsNullOrWhiteSpace(savedData.City))
                        CityTextBox.Text = savedData.City;
                }
            }
            catch (Exception ex)
            {
                // Fehler beim Laden ignorieren - das Formular funktioniert auch ohne vorausgefüllte Daten
                System.Diagnostics.Debug.WriteLine($"Fehler beim Laden gespeicherter Kontaktdaten: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Speichert aktuelle Kontaktdaten für zukünftige Verwendung
        /// </summary>
        private async void SaveContactData()
        {
            // Declared async void and called without await from the success path, so the success
            // status and closing delay run while the save is still in progress. Every failure is
            // caught here, because no caller can observe it.
            try
            {
                if (_contactService == null) return;

                // Bestehende Kontaktdaten laden oder neue erstellen
                var contactInfo = await _contactService.GetPrimaryContactInformationAsync();
                
                // With no stored record, a new one marked as primary is created to hold the data.
                if (contactInfo == null)
                {
                    contactInfo = new ContactInformation
                    {
                        IsPrimary = true
                    };
                }

                // Kontaktdaten aktualisieren
                contactInfo.FirstName = FirstNameTextBox.Text?.Trim();
                // All six fields are overwritten with their trimmed text, blank ones included,
                // unlike the load path, which skips blanks.
                contactInfo.LastName = LastNameTextBox.Text?.Trim();
                contactInfo.Email = EmailTextBox.Text?.Trim();
                contactInfo.Street = StreetTextBox.Text?.Trim();
                contactInfo.ZipCode = ZipCodeTextBox.Text?.Trim();
                contactInfo.City = CityTextBox.Text?.Trim();
                
                // Saves either the updated existing record or the new primary one, whichever was
                // chosen above.
                await _contactService.SaveContactInformationAsync(contactInfo);

                System.Diagnostics.Debug.WriteLine("Kontaktdaten für zukünftige Verlängerungsanträge gespeichert.");
            }
            catch (Exception ex)
            {
                // Fehler beim Speichern ignorieren - das ist nur eine Komfort-Funktion
                System.Diagnostics.Debug.WriteLine($"Fehler beim Speichern der Kontaktdaten: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Event-Handler für Eingabefeld-Änderungen
        /// </summary>
        private void InputField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // All text boxes except the message share this handler. Only the licensee box has an
            // overlay placeholder, so only it needs the visibility check.
            if (sender == InstitutionTextBox)
            {
                InstitutionPlaceholder.Visibility = string.IsNullOrEmpty(InstitutionTextBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            
            ValidateForm();
        }
        
        /// <summary>
        /// Event-Handler für Datenschutz-Checkbox-Änderungen
        /// </summary>
        private void PrivacyCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            ValidateForm();
        }
        
        /// <summary>
        /// Validiert das Formular und aktualisiert Button-Zustand und Status
        /// </summary>
        private void ValidateForm()
        {
            // Every rule is checked even after the first failure, so the list holds all problems
            // in field order; only the first is shown, followed by a count of the rest.
            bool isValid = true;
            var validationMessages = new List<string>();
            
            // Prüfe Institution (bei Verlängerung: automatisch aus Lizenz, sonst Pflichtfeld)
            if (string.IsNullOrWhiteSpace(InstitutionTextBox?.Text) || InstitutionTextBox.Text.Trim().Length < 2)
            {
                isValid = false;
                // The wording depends on read-only state. The field is read-only only in the
                // renewal path, where it holds the licence owner, so this case means the owner is
                // shorter than two characters.
                if (InstitutionTextBox?.IsReadOnly == true)
                {
                    validationMessages.Add("Name der Schule/Institution fehlt (wird normalerweise aus der Lizenz übernommen)");
                }
                else
                {
                    validationMessages.Add("Bitte noch den Namen der Schule/Institution eintragen");
                }
            }
            
            // Prüfe Vorname
            if (string.IsNullOrWhiteSpace(FirstNameTextBox?.Text) || FirstNameTextBox.Text.Trim().Length < 2)
            {
                // Lengths are counted after trimming: " A " fails and "Al" passes.
                isValid = false;
                validationMessages.Add("Bitte noch den Vornamen eintragen (mind. 2 Zeichen)");
            }
            
            // Prüfe Nachname
            if (string.IsNullOrWhiteSpace(LastNameTextBox?.Text) || LastNameTextBox.Text.Trim().Length < 2)
            {
                isValid = false;
                validationMessages.Add("Bitte noch den Nachnamen eintragen (mind. 2 Zeichen)");
            }
            
            // Prüfe E-Mail
            if (string.IsNullOrWhiteSpace(EmailTextBox?.Text))
            {
                isValid = false;
                validationMessages.Add("Bitte noch die E-Mail-Adresse eintragen");
            }
            else if (!IsValidEmail(EmailTextBox.Text.Trim()))
            {
                // The address is trimmed before matching, so surrounding spaces alone do not
                // reject it.
                isValid = false;
                validationMessages.Add("Bitte eine gültige E-Mail-Adresse eintragen");
            }
            
            // Prüfe Straße
            if (string.IsNullOrWhiteSpace(StreetTextBox?.Text) || StreetTextBox.Text.Trim().Length < 3)
            {
                // The street needs at least three characters after trimming, one more than the
                // name and city fields.
                isValid = false;
                validationMessages.Add("Bitte noch Straße und Hausnummer eintragen");
            }
            
            // Prüfe PLZ
            if (string.IsNullOrWhiteSpace(ZipCodeTextBox?.Text))
            {
                isValid = false;
                validationMessages.Add("Bitte noch die Postleitzahl eintragen");
            }
            else if (!IsValidGermanZipCode(ZipCodeTextBox.Text.Trim()))
            {
                // The text box stops input at five characters, but the value must still be exactly
                // five digits: "1234" and "12a45" both fail.
                isValid = false;
                validationMessages.Add("Bitte eine gültige 5-stellige Postleitzahl eintragen");
            }
            
            // Prüfe Ort
            if (string.IsNullOrWhiteSpace(CityTextBox?.Text) || CityTextBox.Text.Trim().Length < 2)
            {
                isValid = false;
                validationMessages.Add("Bitte noch den Ort eintragen");
            }
            
            // Prüfe Datenschutz-Checkbox
            if (PrivacyCheckBox?.IsChecked != true)
            {
                // IsChecked is a nullable bool, so comparing with true treats both false and null
                // as not agreed.
                isValid = false;
                validationMessages.Add("Bitte der Datenschutzerklärung zustimmen");
            }
            
            // Button-Status aktualisieren
            SubmitButton.IsEnabled = isValid && !isSubmitting;
            
            // Status-Anzeige: Felder angefasst & unvollständig -> konkrete Meldung;
            // vollständig -> Bestätigung; sonst (leeres Formular) kein Hinweis.
            if (!isValid && HasUserStartedFilling())
            {
                // Zeige erste relevante Meldung oder Zusammenfassung
                var primaryMessage = validationMessages.FirstOrDefault() ?? "Bitte alle Pflichtfelder ausfüllen";
                // The suffix is pluralised by count: two messages give "(und 1 weitere Angabe)",
                // and four give "(und 3 weitere Angaben)".
                if (validationMessages.Count > 1)
                {
                    primaryMessage += $" (und {validationMessages.Count - 1} weitere Angabe{(validationMessages.Count > 2 ? "n" : "")})";
                }
                // Shown only after something has been typed, so an untouched evaluation form does
                // not greet the user with a warning.
                ShowStatus(EFontAwesomeIcon.Solid_TriangleExclamation, "#FF9800", primaryMessage);
            }
            else if (isValid)
            {
                // A complete form shows the confirmation even when nothing was typed by hand, for
                // example when the licence and saved contact data filled every field; the privacy
                // switch must still be on.
                ShowStatus(EFontAwesomeIcon.Solid_CircleCheck, "#4CAF50", "Alle Angaben vollständig – bereit zum Senden");
            }
            else
            {
                // Only an incomplete form with all text boxes blank hides the status line.
                HideStatus();
            }
        }
        
        /// <summary>
        /// Prüft ob der Benutzer bereits mit dem Ausfüllen begonnen hat
        /// </summary>
        private bool HasUserStartedFilling()
        {
            // Only the text boxes count. Switching the privacy toggle alone does not reveal
            // warnings, and the prefilled message is ignored.
            return !string.IsNullOrWhiteSpace(InstitutionTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(FirstNameTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(LastNameTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(EmailTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(StreetTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(ZipCodeTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(CityTextBox?.Text);
        }
        
        /// <summary>
        /// Validiert E-Mail-Adresse
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                var regex = new System.Text.RegularExpressions.Regex(
                    @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
                return regex.IsMatch(email);
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Validiert deutsche PLZ
        /// </summary>
        private bool IsValidGermanZipCode(string zipCode)
        {
            // Anchored at both ends, so the whole string must be exactly five digits, with no
            // surrounding text.
            return System.Text.RegularExpressions.Regex.IsMatch(zipCode, @"^\d{5}$");
        }
        
        /// <summary>
        /// Zeigt Status-Nachricht
        /// </summary>
        private void ShowStatus(EFontAwesomeIcon icon, string color, string message)
        {
            // Icon and text get separate brushes of the same colour parsed from the hex string.
            // The panel is made visible last and keeps whatever the latest caller set.
            StatusIcon.Icon = icon;
            StatusIcon.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(color));
            
            StatusText.Text = message;
            StatusText.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(color));
            
            StatusPanel.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Versteckt Status-Nachricht
        /// </summary>
        private void HideStatus()
        {
            StatusPanel.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Event-Handler für Senden-Button - sendet die Bestellanfrage
        /// </summary>
        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // Doppelklick-Schutz
            if (isSubmitting)
                return;
                
            try
            {
                // Raised before any await, so a second click or Enter during the send returns at
                // the guard above.
                isSubmitting = true;
                
                // Original Content speichern und Loading-Content setzen
                var originalContent = SubmitButton.Content;
                // originalContent keeps the TextBlock defined in XAML, so the failure branch can
                // put the same label back.
                SubmitButton.Content = CreateLoadingContent();
                SubmitButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                
                // The status is updated before the request starts, so the user sees progress while
                // the await runs.
                ShowStatus(EFontAwesomeIcon.Solid_PaperPlane, "#1976D2", 
                    "Bestellung wird gesendet…");
                
                // Formular-Daten sammeln und Bestellung senden
                var formData = new Dictionary<string, string>
                {
                    ["form_type"] = "order", // Immer Bestellung (auch für Verlängerung)
                    ["order_type"] = selectedLicenseType, // Immer das ausgewählte License-Type verwenden
                    ["institution"] = InstitutionTextBox.Text.Trim(),
                    ["firstname"] = FirstNameTextBox.Text.Trim(),
                    ["lastname"] = LastNameTextBox.Text.Trim(),
                    ["email"] = EmailTextBox.Text.Trim(),
                    ["street"] = StreetTextBox.Text.Trim(),
                    ["zipcode"] = ZipCodeTextBox.Text.Trim(),
                    ["city"] = CityTextBox.Text.Trim(),
                    ["message"] = MessageTextBox.Text.Trim(),
                };
                
                // SendOrderRequestAsync catches its own exceptions and shows its own error status,
                // returning a failed result instead of throwing. The catch below therefore handles
                // failures in the rest of this method.
                var success = await SendOrderRequestAsync(formData);
                
                // The null-conditional check treats a null result as a failure as well.
                if (success?.IsSuccess == true)
                {
                    // Kontaktdaten für zukünftige Verwendung speichern
                    SaveContactData();
                    
                    // Status und Dialog-Ergebnis setzen
                    var message = string.IsNullOrWhiteSpace(success.Message)
                        ? "Bestellung erfolgreich gesendet! Bestätigungs-E-Mail folgt in Kürze. Bitte prüfen Sie auch den Spam-Ordner."
                        : success.Message;

                    // A non-blank message from the service takes priority over the built-in
                    // success text.
                    ShowStatus(EFontAwesomeIcon.Solid_CircleCheck, "#4CAF50", message);

                    // Button als Erfolg kennzeichnen
                    SubmitButton.Content = CreateSuccessContent();
                    // FindResource throws when the style key cannot be found; that lands in the
                    // catch below, which restores the submit label.
                    SubmitButton.Style = (Style)FindResource("SuccessButtonStyle");
                    
                    // Kurz warten, dann Dialog schließen
                    await Task.Delay(2000);
                    // The two-second pause keeps the success message visible. The true dialog
                    // result is what ShowRenewalDialog reports to its caller.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // Button zurücksetzen
                    SubmitButton.Content = originalContent;
                    // The error status was already shown by SendOrderRequestAsync, so this branch
                    // only restores the original content and re-enables both buttons.
                    SubmitButton.IsEnabled = true;
                    CancelButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // A fixed message is shown whatever the exception, so no exception detail reaches
                // the user.
                var errorMessage = "Die Bestellung konnte nicht gesendet werden. Bitte versuchen Sie es erneut – oder schreiben Sie an support@vendor.example.";

                ShowStatus(EFontAwesomeIcon.Solid_TriangleExclamation, "#F44336", errorMessage);

                // Im Fehlerfall: Normalen Inhalt wiederherstellen und Button aktivieren
                SubmitButton.Content = CreateSubmitContent();
                // Here the label is rebuilt as a plain string from isRenewalOrder, matching the
                // label chosen during setup.
                SubmitButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
            finally
            {
                // Runs for every outcome, including after Close on success; after a failure it
                // lets the next click through again.
                isSubmitting = false;
            }
        }
        
        /// <summary>
        /// Sendet Bestellanfrage an den Lizenzverlängerungs-Service
        /// </summary>
        private async Task<LicenseRenewalResult> SendOrderRequestAsync(Dictionary<string, string> formData)
        {
            // The dictionary keys must match exactly those filled in SubmitButton_Click. A missing
            // key throws KeyNotFoundException, which the catch turns into a failed result; only
            // message is optional and becomes null when absent.
            try
            {
                // Konvertiere zu LicenseRenewalRequest
                var request = LicenseRenewalRequest.Create(
                    licenseType: formData["order_type"],
                    institution: formData["institution"],
                    firstName: formData["firstname"],
                    lastName: formData["lastname"],
                    email: formData["email"],
                    street: formData["street"],
                    zipCode: formData["zipcode"],
                    city: formData["city"],
                    message: formData.ContainsKey("message") ? formData["message"] : null
                );
                
                var result = await _licenseRenewalService.SubmitRenewalRequestAsync(request);
                
                // A failed result shows the service's own message; a successful one is left for
                // the caller to display.
                if (!result.IsSuccess)
                {
                    ShowStatus(EFontAwesomeIcon.Solid_TriangleExclamation, "#F44336", result.Message);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                // Converting the exception into a Failure result sends the caller into its else
                // branch, which restores the buttons, instead of into its catch.
                var errorMessage = "Die Bestellung konnte nicht gesendet werden. Bitte versuchen Sie es erneut – oder schreiben Sie an support@vendor.example.";
                ShowStatus(EFontAwesomeIcon.Solid_TriangleExclamation, "#F44336", errorMessage);
                return LicenseRenewalResult.Failure(errorMessage);
            }
        }
        
        /// <summary>
        /// Liefert den Button-Inhalt für den Loading-State
        /// </summary>
        private object CreateLoadingContent()
        {
            // A plain string replaces the button's TextBlock content, and WPF renders it through
            // the default content presenter.
            return "Wird gesendet...";
        }
        
        /// <summary>
        /// Liefert den Button-Inhalt für den Erfolgs-State
        /// </summary>
        private object CreateSuccessContent()
        {
            // Der Button wird über den SuccessButtonStyle grün eingefärbt
            return "Erfolgreich gesendet!";
        }
        
        /// <summary>
        /// Liefert den Button-Inhalt für den normalen State basierend auf Lizenztyp
        /// </summary>
        private object CreateSubmitContent()
        {
            // Matches the label set at the end of LoadCurrentLicenseInfo for the same value of
            // isRenewalOrder.
            if (!isRenewalOrder)
            {
                return "1-Jahres-Lizenz bestellen";
            }
            else
            {
                return "1-Jahres-Verlängerung beantragen";
            }
        }
        
        /// <summary>
        /// Event-Handler für Abbrechen-Button
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is ignored during a send, so the dialog cannot close while a request is
            // running.
            if (isSubmitting)
                return;
                
            // A false dialog result closes the window and makes ShowRenewalDialog return false.
            DialogResult = false;
            Close();
        }
        
        /// <summary>
        /// Event-Handler für Hyperlink zu Datenschutzerklärung
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute must be true on .NET Core and later to open a URL in the default
                // browser; failures are only written to debug output.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Fehler beim Öffnen des Links: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Zeigt den Lizenz-Verlängerungs-Dialog
        /// </summary>
        public static bool ShowRenewalDialog(Window owner = null)
        {
            // The owner may be null; it is assigned before ShowDialog so that the owner-centred
            // startup location can apply.
            var dialog = new LicenseRenewalDialog
            {
                Owner = owner
            };
            
            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, and only true counts, so closing by cancel,
            // Escape or the title bar returns false.
            return result == true;
        }
        
        /// <summary>
        /// Zeigt eine Erfolgsinfo nach beantragter Lizenzverlängerung
        /// </summary>
        public static void ShowRenewalSuccessInfo(Window owner = null)
        {
            // Static and independent of any dialog instance; nothing in this class calls it, so
            // showing it after a successful order is up to the caller.
            DialogService.ShowInfo(
                "Ihre 1-Jahres-Lizenzverlängerung wurde erfolgreich beantragt!\n\n" +
                "Was passiert als Nächstes:\n" +
                "• Sie erhalten in Kürze eine Bestätigungs-E-Mail mit Bankverbindung und Verwendungszweck\n" +
                "• Bitte prüfen Sie auch den Spam-Ordner\n" +
                "• Nach Zahlungseingang erhalten Sie den neuen Lizenzschlüssel in der Regel innerhalb von 48 Stunden\n" +
                "• Ihre bisherigen Daten und Einstellungen bleiben vollständig erhalten\n\n" +
                "Falls keine E-Mail ankommt, schreiben Sie an support@vendor.example oder info@shop.example.",
                owner,
                "Lizenzverlängerung beantragt",
                "Verstanden",
                EFontAwesomeIcon.Solid_CircleCheck);
        }
        
        /// <summary>
        /// Prüft ob eine Internetverbindung verfügbar ist
        /// </summary>
        public static async Task<bool> CheckInternetConnectionAsync()
        {
            try
            {
                // Creates its own service instance instead of using the container, so it works
                // without an application service provider; any exception is reported as no
                // connection.
                var con = new GTP.Services.LicenseRenewalService();
                return await con.CheckWebsiteAvailabilityAsync();
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Initialisiert den Dialog beim Laden
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            
            // Focus is requested as soon as the window handle exists; the evaluation path adds a
            // second focus request on Loaded.
            InstitutionTextBox?.Focus();
        }
        
        /// <summary>
        /// Behandelt Tastatureingaben
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Escape is ignored during a send, and CancelButton_Click repeats the same guard for
            // clicks.
            if (e.Key == System.Windows.Input.Key.Escape && !isSubmitting)
            {
                CancelButton_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.Enter && SubmitButton.IsEnabled)
            {
                // Enter submits only when validation has enabled the button. The button is
                // disabled during a send, so this cannot start a second request. The key still
                // goes on to the base handler.
                SubmitButton_Click(this, new RoutedEventArgs());
            }
            
            base.OnKeyDown(e);
        }
    }
}
