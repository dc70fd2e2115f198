/*
 * Collects licensee, contact and address data, validates it as the user types, and sends a
 * one-year license renewal order through ILicenseRenewalService. The constructor resolves its
 * services from App.ServiceProvider, falling back to a LicenseRenewalService built with null.
 * LoadCurrentLicenseInfo then reads the configured license key and either prefills a read-only
 * licensee plus a generated message, or switches the form into editable trial mode. Saved contact
 * data arrives later from the Loaded event. ValidateForm gates the submit button together with the
 * isSubmitting flag. A successful submission saves the contact data back, waits two seconds and
 * closes the dialog with DialogResult true.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Windows.Controls;
using VALRELIO.Extensions;
using VALRELIO.Services;
using VALRELIO.Config;
using VALRELIO.Entities;

namespace VALRELIO.DialogWindows
{
    /// <summary>
    /// License Renewal Dialog für Desktop-App
    /// Formular für 1-Jahres-Lizenz-Bestellung aus der Anwendung heraus
    /// </summary>
    public partial class LicenseRenewalDialog : Window
    {
        #region Private Fields

        /// <summary>
        /// Never null after the constructor: either the DI-registered service or a fallback
        /// instance created with a null argument.
        /// </summary>
        private readonly ILicenseRenewalService _licenseRenewalService;
        /// <summary>
        /// May be null when there is no service provider or no registration; LoadCurrentLicenseInfo
        /// reaches it only through a null-conditional check.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// May be null, in which case both loading and saving contact data return without doing
        /// anything.
        /// </summary>
        private readonly IContactInformationService _contactService;
        /// <summary>
        /// True while an order is in flight. It keeps the submit button disabled in ValidateForm
        /// and blocks re-entry into SubmitButton_Click, Cancel and Escape.
        /// </summary>
        private bool isSubmitting = false;
        /// <summary>
        /// Sent both as the "order_type" form value and as the licenseType of the renewal request.
        /// </summary>
        private string selectedLicenseType = "yearly";
        #endregion

        #region Constructor

        /// <summary>
        /// The order matters: InitializeComponent must create the named controls before
        /// LoadCurrentLicenseInfo and ValidateForm write to them.
        /// </summary>
        public LicenseRenewalDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            // Initialize license renewal service with dependency injection
            try
            {
                // ServiceProvider is reached only when the running application is App. Otherwise
                // the null-conditional chain leaves every lookup below null.
                var serviceProvider = (Application.Current as App)?.ServiceProvider;
                // The ?? fallback guarantees a renewal service even without DI. The configuration
                // and contact services get no such fallback.
                _licenseRenewalService = serviceProvider?.GetService<ILicenseRenewalService>() 
                    ?? new LicenseRenewalService(null);
                _configurationService = serviceProvider?.GetService<IConfigurationService>();
                _contactService = serviceProvider?.GetService<IContactInformationService>();

            }
            catch
            {
                // Fallback if DI is not available
                _licenseRenewalService = new LicenseRenewalService(null);
            }
            
            // Runs synchronously in the constructor, before the Loaded handler. Saved contact data
            // is therefore applied afterwards; it only touches the name and address fields, not
            // the institution or message set here.
            LoadCurrentLicenseInfo();
            
            // Load saved contact data after window is fully loaded
            this.Loaded += async (s, e) => await LoadSavedContactDataAsync();
            
            // Initial form validation after all controls are loaded
            ValidateForm();
        }

        #endregion

        #region License Information Loading

        /// <summary>
        /// Ends in one of three states. The licensed state needs a non-empty key other than
        /// "EVALUATION_LICENSE" that ReadKey decodes without throwing. Any other outcome gives
        /// editable trial mode, and an exception outside the inner try gives editable error mode.
        /// Each state also fills MessageTextBox with a matching generated text.
        /// </summary>
        private void LoadCurrentLicenseInfo()
        {
            try
            {
                // Stays false unless the key decodes. It does not mean "not expired": an expired
                // but readable key still counts as active here.
                bool hasActiveLicense = false;
                
                // Try to load current license information
                if (_configurationService?.Configuration != null)
                {
                    var config = _configurationService.Configuration;
                    var licenceKey = config.LicenceKey;
                    
                    // Empty keys and the "EVALUATION_LICENSE" sentinel skip decoding entirely and
                    // fall through to the trial branch below.
                    if (!string.IsNullOrEmpty(licenceKey) && licenceKey != "EVALUATION_LICENSE")
                    {
                        // Any exception in this block lands in the inner catch, after which the
                        // trial branch below resets the institution field to editable and empty.
                        try
                        {
                            // Use proper license reading from VALRELIO.Utils.LicenceKeyReader
                            var licenseInfo = VALRELIO.Utils.LicenceKeyReader.ReadKey(licenceKey);
                            var validUntil = licenseInfo.ValidUntil;
                            // Negative once the license has expired. The three branches below pick
                            // the display text from the sign and size of this span.
                            var timeRemaining = validUntil - DateTime.Now;
                            
                            // Set before the UI updates, but the inner catch resets it if anything
                            // after this point throws.
                            hasActiveLicense = true;
                            
                            // Get license owner
                            var licenceOwner = config.LicenceOwner ?? "Nicht lizenziert";
                            // The owner shown here comes from the configuration, not from the
                            // decoded key; a null owner displays as "Nicht lizenziert".
                            CurrentLicenseOwner.Text = licenceOwner;
                            InstitutionTextBox.Text = licenceOwner;
                            // ValidateForm reads IsReadOnly to choose which "institution required"
                            // message it shows.
                            InstitutionTextBox.IsReadOnly = true;
                            InstitutionTextBox.Background = (SolidColorBrush)Application.Current.Resources["BackgroundAlternativeBrush"];
                            LicenseeHeaderText.Text = "Lizenznehmer (automatisch ausgefüllt)";
                            InstitutionInfoText.Visibility = Visibility.Visible;
                            InstitutionPlaceholder.Visibility = Visibility.Collapsed;
                            
                            // Automatisch die Nachricht mit Lizenzinformationen füllen
                            AutoFillMessageWithLicenseInfo(licenceKey, licenseInfo);
                            
                            // Format license status
                            if (timeRemaining.TotalDays > 18250) // More than 50 years = Dauerlizenz
                            {
                                // 18250 days is 50 × 365, so any expiry more than about fifty
                                // years away is treated as permanent.
                                CurrentLicenseInfo.Text = "Dauerlizenz (läuft nie ab)";
                            }
                            else if (timeRemaining.TotalDays > 0)
                            {
                                // The cast truncates: an expiry 29.6 days away shows "29 Tage
                                // verbleibend".
                                CurrentLicenseInfo.Text = $"Gültig bis: {validUntil:dd.MM.yyyy} ({(int)timeRemaining.TotalDays} Tage verbleibend)";
                            }
                            else
                            {
                                // Only the expired and trial states change the foreground colour;
                                // the valid and permanent states keep the default brush.
                                CurrentLicenseInfo.Text = $"Abgelaufen seit: {validUntil:dd.MM.yyyy}";
                                CurrentLicenseInfo.Foreground = new SolidColorBrush(
                                    (Color)ColorConverter.ConvertFromString("#D32F2F"));
                            }
                        }
                        catch
                        {
                            CurrentLicenseInfo.Text = "Lizenzinformationen konnten nicht gelesen werden";
                            hasActiveLicense = false;
                        }
                    }
                }
                
                // Reached for missing configuration, an empty or sentinel key, or a key that
                // failed to decode. In each case it overwrites the status texts and clears the
                // institution so the user must type it.
                if (!hasActiveLicense)
                {
                    // This text replaces any "could not be read" text set by the inner catch
                    // above.
                    CurrentLicenseOwner.Text = "Testversion aktiv";
                    CurrentLicenseInfo.Text = "Sie nutzen aktuell die 10-Tage Testversion";
                    CurrentLicenseInfo.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#FF9800"));
                    
                    // Set default institution for trial users - make it editable
                    InstitutionTextBox.Text = "";
                    InstitutionTextBox.IsReadOnly = false;
                    InstitutionTextBox.Background = (SolidColorBrush)Application.Current.Resources["BackgroundBrush"];
                    LicenseeHeaderText.Text = "Lizenznehmer (bitte eingeben)";
                    InstitutionInfoText.Visibility = Visibility.Collapsed;
                    InstitutionPlaceholder.Visibility = Visibility.Visible;
                    
                    // Automatisch die Nachricht für evaluation license ausfüllen
                    AutoFillMessageForEvaluationLicense();
                    
                    // Focus on the input field for evaluation licenses
                    this.Loaded += (s, e) => InstitutionTextBox.Focus();
                }
                
                // Set default button text
                SubmitText.Text = "1-Jahres-Verlängerung beantragen";
            }
            catch (Exception ex)
            {
                // The institution text is not cleared here, so whatever an earlier step already
                // wrote into it stays but becomes editable.
                CurrentLicenseOwner.Text = "Fehler beim Laden";
                CurrentLicenseInfo.Text = "Fehler: " + ex.Message;
                
                // Make editable if error occurred
                InstitutionTextBox.IsReadOnly = false;
                InstitutionTextBox.Background = (SolidColorBrush)Application.Current.Resources["BackgroundBrush"];
                LicenseeHeaderText.Text = "Lizenznehmer (bitte eingeben)";
                InstitutionInfoText.Visibility = Visibility.Collapsed;
                InstitutionPlaceholder.Visibility = Visibility.Visible;
                
                // Automatisch die Nachricht für Fehlerfall ausfüllen
                AutoFillMessageForError(ex.Message);
            }
        }

        /// <summary>
        /// licenseInfo is dynamic, so each member access is bound at runtime. A missing member or a
        /// failed conversion throws and is caught below, which falls back to the evaluation text.
        /// </summary>
        private void AutoFillMessageWithLicenseInfo(string licenseKey, dynamic licenseInfo)
        {
            try
            {
                var message = new StringBuilder();
                message.AppendLine("=== AUTOMATISCH GENERIERTE LIZENZINFORMATIONEN ===");
                message.AppendLine();
                message.AppendLine("AKTUELLE LIZENZ:");
                // Unlike the CurrentLicenseOwner field, this owner is taken from the decoded key
                // itself.
                message.AppendLine($"Lizenznehmer: {licenseInfo.LicenceOwner}");
                message.AppendLine($"Produktname: {licenseInfo.Product}");
                message.AppendLine($"Version: {licenseInfo.Version}");
                message.AppendLine($"Gültig bis: {licenseInfo.ValidUntil:dd.MM.yyyy HH:mm:ss}");
                message.AppendLine();
                
                // Add renewal calculation info
                DateTime validUntil = licenseInfo.ValidUntil;
                // Uses the same fifty-year threshold as LoadCurrentLicenseInfo so the message and
                // the status line agree.
                var timeRemaining = validUntil - DateTime.Now;
                
                message.AppendLine("VERLÄNGERUNGSINFORMATIONEN:");
                
                if (timeRemaining.TotalDays > 18250) // More than 50 years = Dauerlizenz
                {
                    message.AppendLine("Hinweis: Dauerlizenz erkannt - neue Lizenz kann sofort aktiviert werden");
                }
                else if (timeRemaining.TotalDays > 0)
                {
                    message.AppendLine($"Verbleibende Laufzeit: {(int)timeRemaining.TotalDays} Tage");
                    // The suggested start is the day after expiry: a license valid until
                    // 31.12.2025 suggests 01.01.2026.
                    message.AppendLine($"Neue Lizenz sollte beginnen ab: {validUntil.AddDays(1):dd.MM.yyyy}");
                }
                else
                {
                    // TotalDays is negative here. For example, -12.7 becomes 12 days after Abs and
                    // truncation.
                    var daysExpired = (int)Math.Abs(timeRemaining.TotalDays);
                    message.AppendLine($"Lizenz ist seit {daysExpired} Tagen abgelaufen");
                    message.AppendLine("Neue Lizenz kann sofort aktiviert werden");
                }
                
                // Add technical details
                message.AppendLine();
                message.AppendLine("LIZENZSCHLÜSSEL (für Support-Zwecke):");
                // The full key is embedded in the message text, which SubmitButton_Click later
                // sends as the "message" form field.
                message.AppendLine($"{licenseKey}");
                
                message.AppendLine();
                message.AppendLine("=== ENDE AUTOMATISCHE INFORMATIONEN ===");
                message.AppendLine();
                message.AppendLine("Zusätzliche Nachricht (optional):");
                
                // Replaces any existing text in the box; the final line is a prompt for the user's
                // own addition.
                MessageTextBox.Text = message.ToString();
                
                // Cursor ans Ende setzen für einfache Bearbeitung
                MessageTextBox.SelectionStart = MessageTextBox.Text.Length;
                // The caret sits after the prompt line, so anything the user types is appended
                // below the generated block.
                MessageTextBox.SelectionLength = 0;
            }
            catch (Exception)
            {
                // Falls Fehler beim Laden der Lizenzinformationen auftritt,
                // dann füllen wir die Nachricht mit einem allgemeinen Text aus
                AutoFillMessageForEvaluationLicense();
            }
        }

        /// <summary>
        /// Used both for trial users and as the fallback when the licensed text cannot be built;
        /// failures here are swallowed and leave the box unchanged.
        /// </summary>
        private void AutoFillMessageForEvaluationLicense()
        {
            try
            {
                var message = new StringBuilder();
                message.AppendLine("=== TESTLIZENZ-VERLÄNGERUNG ===");
                message.AppendLine();
                message.AppendLine("AKTUELLER STATUS:");
                message.AppendLine("Nutzt aktuell die 10-Tage Testversion");
                // This timestamp records when the dialog was opened, not when the order is
                // submitted.
                message.AppendLine($"Anfrage gestellt am: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                message.AppendLine();
                message.AppendLine("GEWÜNSCHTE VERLÄNGERUNG:");
                message.AppendLine("1-Jahres-Lizenz (299€)");
                message.AppendLine("Neue Lizenz kann sofort nach Zahlungseingang aktiviert werden");
                message.AppendLine();
                message.AppendLine("=== ENDE AUTOMATISCHE INFORMATIONEN ===");
                message.AppendLine();
                message.AppendLine("Zusätzliche Nachricht (optional):");
                
                MessageTextBox.Text = message.ToString();
                
                // Cursor ans Ende setzen für einfache Bearbeitung
                MessageTextBox.SelectionStart = MessageTextBox.Text.Length;
                MessageTextBox.SelectionLength = 0;
            }
            catch (Exception)
            {
                // Silent fail - wichtiger als die UI zu blockieren
            }
        }

        /// <summary>
        /// Like the evaluation text, but it embeds the exception message and asks the user to add
        /// their license details manually.
        /// </summary>
        private void AutoFillMessageForError(string errorMessage)
        {
            try
            {
                var message = new StringBuilder();
                message.AppendLine("=== FEHLER BEIM LADEN DER LIZENZINFORMATIONEN ===");
                message.AppendLine();
                message.AppendLine("FEHLERSTATUS:");
                message.AppendLine("Lizenzinformationen konnten nicht geladen werden");
                message.AppendLine($"Fehlerdetails: {errorMessage}");
                message.AppendLine($"Anfrage gestellt am: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                message.AppendLine();
                message.AppendLine("GEWÜNSCHTE VERLÄNGERUNG:");
                message.AppendLine("1-Jahres-Lizenz (299€)");
                message.AppendLine("Bitte prüfen Sie manuell den aktuellen Lizenzstatus");
                message.AppendLine();
                message.AppendLine("=== ENDE AUTOMATISCHE INFORMATIONEN ===");
                message.AppendLine();
                message.AppendLine("Zusätzliche Nachricht (bitte aktuelle Lizenzinformationen ergänzen):");
                
                MessageTextBox.Text = message.ToString();
                
                // Cursor ans Ende setzen für einfache Bearbeitung
                MessageTextBox.SelectionStart = MessageTextBox.Text.Length;
                MessageTextBox.SelectionLength = 0;
            }
            catch (Exception)
            {
                // Silent fail - wichtiger als die UI zu blockieren
            }
        }

        /// <summary>
        /// Awaited from the Loaded handler. Only non-blank saved values overwrite a field, so a
        /// blank stored value never clears what is already in the form.
        /// </summary>
        private async Task LoadSavedContactDataAsync()
        {
            try
            {
                // Without a contact service the form simply stays as the constructor left it.
                if (_contactService == null) return;
                
                // Only the primary contact record is used; any exception from the service leaves
                // the fields partly or entirely unfilled.
                var savedContact = await _contactService.GetPrimaryContactInformationAsync();
                if (savedContact != null)
                {
                    // Fill contact fields with saved data
                    if (!string.IsNullOrWhiteSpace(savedContact.FirstName))
                        FirstNameTextBox.Text = savedContact.FirstName;
                    
                    if (!string.IsNullOrWhiteSpace(savedContact.LastName))
                        LastNameTextBox.Text = savedContact.LastName;
                    
                    if (!string.IsNullOrWhiteSpace(savedContact.Email))
                        EmailTextBox.Text = savedContact.Email;
                    
                    if (!string.IsNullOrWhiteSpace(savedContact.Street))
                        StreetTextBox.Text = savedContact.Street;
                    
                    if (!string.IsNullOrWhiteSpace(savedContact.ZipCode))
                        ZipCodeTextBox.Text = savedContact.ZipCode;
                    
                    if (!string.IsNullOrWhiteSpace(savedContact.City))
                        CityTextBox.Text = savedContact.City;

                }
            }
            catch (Exception)
            {
                // Silent fail - form will just be empty
            }
        }

        /// <summary>
        /// async void and not awaited by SubmitButton_Click, so the success status and the close
        /// delay run without waiting for the save; exceptions never reach the caller.
        /// </summary>
        private async void SaveContactData()
        {
            try
            {
                if (_contactService == null) return;
                
                // Updates the existing primary record when there is one; otherwise it creates a
                // new record flagged as primary.
                var contactData = await _contactService.GetPrimaryContactInformationAsync() ?? new ContactInformation
                {
                    IsPrimary = true
                };
                
                // Update contact data with current form values
                contactData.FirstName = FirstNameTextBox.Text?.Trim();
                // Unlike loading, saving copies every field, including empty ones. At submit time,
                // however, validation has already required them all to be non-blank.
                contactData.LastName = LastNameTextBox.Text?.Trim();
                contactData.Email = EmailTextBox.Text?.Trim();
                contactData.Street = StreetTextBox.Text?.Trim();
                contactData.ZipCode = ZipCodeTextBox.Text?.Trim();
                contactData.City = CityTextBox.Text?.Trim();
                
                // Save to database
                await _contactService.SaveContactInformationAsync(contactData);
            }
            catch (Exception)
            {
                // Silent fail - don't interrupt the main workflow
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Shared TextChanged handler for the input boxes. Only the institution box has a
        /// placeholder to toggle; every change re-runs the full validation.
        /// </summary>
        private void InputField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (sender == InstitutionTextBox)
            {
                // IsNullOrEmpty, not IsNullOrWhiteSpace: a single space hides the placeholder even
                // though validation still treats the field as missing.
                InstitutionPlaceholder.Visibility = string.IsNullOrEmpty(InstitutionTextBox.Text) 
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            
            ValidateForm();
        }

        /// <summary>
        /// Ticking or unticking the privacy box is one of the conditions ValidateForm checks, so it
        /// re-validates too.
        /// </summary>
        private void PrivacyCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            ValidateForm();
        }

        #endregion

        #region Form Validation

        /// <summary>
        /// Checks eight conditions and records at most one message per field, so the error count
        /// ranges from 0 to 8. A control that is still null counts as empty. For example, a trial
        /// user who has typed only a first name and not ticked privacy sees "(7 Fehler)".
        /// </summary>
        private void ValidateForm()
        {
            bool allValid = true;
            var missingFields = new System.Collections.Generic.List<string>();
            
            // Check institution
            if (string.IsNullOrWhiteSpace(InstitutionTextBox?.Text))
            {
                allValid = false;
                // The read-only variant of the message can only appear in the licensed state when
                // the configured owner is blank.
                if (InstitutionTextBox?.IsReadOnly == true)
                {
                    missingFields.Add("Name der Schule/Institution ist erforderlich (wird automatisch aus aktueller Lizenz übernommen)");
                }
                else
                {
                    missingFields.Add("Name der Schule/Institution ist erforderlich");
                }
            }
            
            // Check first name
            if (string.IsNullOrWhiteSpace(FirstNameTextBox?.Text))
            {
                allValid = false;
                missingFields.Add("Vorname ist erforderlich");
            }
            
            // Check last name
            if (string.IsNullOrWhiteSpace(LastNameTextBox?.Text))
            {
                allValid = false;
                missingFields.Add("Nachname ist erforderlich");
            }
            
            // Check email
            if (string.IsNullOrWhiteSpace(EmailTextBox?.Text))
            {
                allValid = false;
                missingFields.Add("E-Mail-Adresse ist erforderlich");
            }
            else if (!IsValidEmail(EmailTextBox.Text.Trim()))
            {
                allValid = false;
                missingFields.Add("Bitte geben Sie eine gültige E-Mail-Adresse ein");
            }
            
            // Check street
            if (string.IsNullOrWhiteSpace(StreetTextBox?.Text))
            {
                allValid = false;
                missingFields.Add("Straße & Hausnummer ist erforderlich");
            }
            
            // Check zip code
            if (string.IsNullOrWhiteSpace(ZipCodeTextBox?.Text))
            {
                allValid = false;
                missingFields.Add("Postleitzahl ist erforderlich");
            }
            else if (!IsValidGermanZipCode(ZipCodeTextBox.Text.Trim()))
            {
                allValid = false;
                missingFields.Add("Bitte geben Sie eine gültige 5-stellige deutsche Postleitzahl ein");
            }
            
            // Check city
            if (string.IsNullOrWhiteSpace(CityTextBox?.Text))
            {
                allValid = false;
                missingFields.Add("Ort ist erforderlich");
            }
            
            // Check privacy checkbox
            if (PrivacyCheckBox?.IsChecked != true)
            {
                allValid = false;
                missingFields.Add("Sie müssen der Datenschutzerklärung zustimmen");
            }
            
            // Update submit button state
            SubmitButton.IsEnabled = allValid && !isSubmitting;
            
            // Show validation status only when user has started filling out the form
            if (missingFields.Count > 0 && HasUserStartedFilling())
            {
                ShowStatus(
                    FontAwesome6.EFontAwesomeIcon.Solid_TriangleExclamation, 
                    "#FF9800", 
                    $"Bitte füllen Sie alle Pflichtfelder aus ({missingFields.Count} Fehler)"
                );
            }
            else if (allValid)
            {
                ShowStatus(
                    FontAwesome6.EFontAwesomeIcon.Solid_CircleCheck, 
                    "#4CAF50", 
                    "Alle Angaben vollständig - Bereit zum Senden"
                );
            }
            else
            {
                HideStatus();
            }
        }
        
        /// <summary>
        /// Ignores the privacy checkbox: ticking it alone does not make warnings appear.
        /// </summary>
        private bool HasUserStartedFilling()
        {
            // Check if any field has content (indicating user has started)
            return !string.IsNullOrWhiteSpace(InstitutionTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(FirstNameTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(LastNameTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(EmailTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(StreetTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(ZipCodeTextBox?.Text) ||
                   !string.IsNullOrWhiteSpace(CityTextBox?.Text);
        }
        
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
        /// Exactly five characters matched by \d. "12345" passes; "1234" and "12345-6" fail.
        /// </summary>
        private bool IsValidGermanZipCode(string zipCode)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(zipCode, @"^\d{5}$");
        }

        /// <summary>
        /// The colour is a hex string parsed by ColorConverter and applied to both the icon and the
        /// text.
        /// </summary>
        private void ShowStatus(FontAwesome6.EFontAwesomeIcon icon, string color, string message)
        {
            StatusIcon.Icon = icon;
            StatusIcon.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(color));
            StatusText.Text = message;
            StatusText.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(color));
            StatusPanel.Visibility = Visibility.Visible;
        }

        private void HideStatus()
        {
            StatusPanel.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Form Submission

        /// <summary>
        /// Flow: raise the isSubmitting guard, show the loading state, copy the trimmed fields into
        /// a dictionary, then send. On success it saves the contact, shows the success state and
        /// closes after two seconds. A false result restores the previous button content, and an
        /// exception shows a generic error.
        /// </summary>
        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // Blocks a second order from a repeated click or an Enter key press while one is
            // already being sent.
            if (isSubmitting) return;
            
            try
            {
                isSubmitting = true;
                // Captured before being replaced so a rejected request can put back exactly what
                // the button showed.
                var originalContent = SubmitButton.Content;
                SubmitButton.Content = CreateLoadingContent();
                SubmitButton.IsEnabled = false;
                
                ShowStatus(FontAwesome6.EFontAwesomeIcon.Solid_PaperPlane, "#1976D2", "Bestellung wird gesendet...");
                
                // Prepare form data
                var formData = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["form_type"] = "order",
                    ["order_type"] = selectedLicenseType,
                    ["institution"] = InstitutionTextBox.Text.Trim(),
                    ["firstname"] = FirstNameTextBox.Text.Trim(),
                    ["lastname"] = LastNameTextBox.Text.Trim(),
                    ["email"] = EmailTextBox.Text.Trim(),
                    ["street"] = StreetTextBox.Text.Trim(),
                    ["zipcode"] = ZipCodeTextBox.Text.Trim(),
                    ["city"] = CityTextBox.Text.Trim(),
                    ["message"] = MessageTextBox.Text.Trim()
                };
                
                // Send to webserver using LicenseRenewalService
                bool success = await SendOrderRequestAsync(formData);
                
                // A false result means SendOrderRequestAsync has already displayed the specific
                // error, so no status is set here.
                if (success)
                {
                    // Save form data for next time
                    SaveContactData();
                    
                    // This overwrites any status that validation set and stays visible during the
                    // two-second delay before closing.
                    ShowStatus(FontAwesome6.EFontAwesomeIcon.Solid_CircleCheck, "#4CAF50", "Bestellung erfolgreich gesendet! Bestätigungs-E-Mail folgt in Kürze.");
                    SubmitButton.Content = CreateSuccessContent();
                    SubmitButton.Style = (Style)FindResource("SuccessButtonStyle");
                    
                    // Close dialog after short delay
                    await Task.Delay(2000);
                    // ShowRenewalDialog turns this into its true return value.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // The button is re-enabled directly here, without re-running validation.
                    SubmitButton.Content = originalContent;
                    SubmitButton.IsEnabled = true;
                }
            }
            catch (Exception)
            {
                // The button text is rebuilt from CreateSubmitContent rather than restored from
                // originalContent, which is scoped inside the try.
                ShowStatus(FontAwesome6.EFontAwesomeIcon.Solid_TriangleExclamation, "#F44336", "Fehler beim Senden der Bestellung. Bitte versuchen Sie es erneut.");
                SubmitButton.Content = CreateSubmitContent();
                SubmitButton.IsEnabled = true;
            }
            finally
            {
                // Runs on every path, including after the dialog has closed on success.
                isSubmitting = false;
            }
        }

        /// <summary>
        /// Maps the dictionary keys onto LicenseRenewalRequest.Create. A missing required key
        /// throws KeyNotFoundException, which is caught, shown and returned as false. The caller
        /// always supplies "message", so the ContainsKey branch passes the user's text.
        /// </summary>
        private async Task<bool> SendOrderRequestAsync(System.Collections.Generic.Dictionary<string, string> formData)
        {
            try
            {
                // Use the LicenseRenewalService to submit the renewal request
                var renewalRequest = LicenseRenewalRequest.Create(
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
                
                // The service reports rejection through IsSuccess and Message rather than by
                // throwing.
                var result = await _licenseRenewalService.SubmitRenewalRequestAsync(renewalRequest);
                
                if (result.IsSuccess)
                {
                    return true;
                }
                else
                {
                    // Shows the service's own message verbatim in red.
                    ShowStatus(FontAwesome6.EFontAwesomeIcon.Solid_TriangleExclamation, "#F44336", result.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                ShowStatus(FontAwesome6.EFontAwesomeIcon.Solid_TriangleExclamation, "#F44336", "Unerwarteter Fehler: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Plain strings are used as the button content for the loading, success and submit states.
        /// </summary>
        private object CreateLoadingContent()
        {
            return $"Wird gesendet...";
        }

        private object CreateSuccessContent()
        {
            return $"Erfolgreich gesendet!";
        }

        private object CreateSubmitContent()
        {
            return "1-Jahres-Verlängerung beantragen";
        }

        #endregion

        #region UI Actions

        /// <summary>
        /// Ignored while an order is being sent. The same guard also covers the Escape key path in
        /// OnKeyDown.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (isSubmitting) return;
            this.DialogResult = false;
            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the link's absolute URI with its
                // default handler; failures are swallowed.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // Silent fail - link opening is not critical
            }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Zeigt den Lizenz-Verlängerung-Dialog
        /// </summary>
        public static bool ShowRenewalDialog(Window owner = null)
        {
            // A null owner leaves the dialog without an owner window.
            var dialog = new LicenseRenewalDialog
            {
                Owner = owner
            };
            
            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool; closing without a DialogResult yields null,
            // which maps to false just like Cancel.
            return result == true;
        }

        /// <summary>
        /// Prüft ob Internetverbindung verfügbar ist
        /// </summary>
        public static async Task<bool> CheckInternetConnectionAsync()
        {
            try
            {
                // Builds its own service with a null argument, independent of the DI container
                // used by dialog instances.
                var service = new LicenseRenewalService(null);
                return await service.CheckWebsiteAvailabilityAsync();
            }
            catch
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Runs once the window handle exists. In the licensed state the institution box is
        /// read-only but can still take focus.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            
            // Focus on first input field
            InstitutionTextBox?.Focus();
        }

        /// <summary>
        /// Handle keyboard shortcuts
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape to cancel
            if (e.Key == Key.Escape && !isSubmitting)
            {
                // Cancel repeats the isSubmitting check, so Escape during a send does nothing.
                CancelButton_Click(this, new RoutedEventArgs());
            }
            
            // Enter to submit (if valid)
            if (e.Key == Key.Enter)
            {
                // Enter submits only when validation has enabled the button; the async void
                // handler is started without being awaited.
                if (SubmitButton.IsEnabled)
                    SubmitButton_Click(this, new RoutedEventArgs());
            }
            
            // The event is passed to the base class whether or not a shortcut fired, and it is not
            // marked handled.
            base.OnKeyDown(e);
        }
    }
}
