using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FontAwesome6;
using GTP.Licence;
using GTP.Services;
using GTP.Extensions;
using GTP.Utils;
using Microsoft.Extensions.DependencyInjection;
using SysColor = System.Windows.Media.Color;
using SysColorConverter = System.Windows.Media.ColorConverter;
using SysMediaBrush = System.Windows.Media.Brush;
using SysMediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaction logic for LicenseKeyDialog.xaml
    /// </summary>
    public partial class LicenseKeyDialog : Window
    {
        private bool _isUpdating = false;
        private readonly IEvaluationLicenseService? _evaluationLicenseService;
        private readonly bool _allowEvaluationLicense;

        /// <summary>
        /// Gets the entered license key
        /// </summary>
        public string? LicenseKey { get; private set; }
        
        /// <summary>
        /// Gets whether this is an evaluation license
        /// </summary>
        public bool IsEvaluationLicense { get; private set; } = false;

        /// <summary>
        /// Konstruktor des LicenseKeyDialog
        /// </summary>
        /// <param name="allowEvaluationLicense">Ob Evaluierungslizenzen angezeigt werden sollen (für Lizenzverlängerung false)</param>
        public LicenseKeyDialog(bool allowEvaluationLicense = true)
        {
            InitializeComponent();
            
            // Enable dark/light theme support for title bar buttons
            this.ApplyThemeTitleBar();
            
            // Must be set before InitializeEvaluationSection, which reads it.
            _allowEvaluationLicense = allowEvaluationLicense;
            
            // Explizit sicherstellen, dass das Textfeld leer ist
            LicenseKeyTextBox.Text = "";
            LicenseKeyTextBox.Clear();
            
            // Service-Provider und Evaluierungslizenz-Service holen
            try
            {
                // Without an App service provider, or if resolving fails, the service stays null
                // and the dialog falls back to renewal only.
                var serviceProvider = (Application.Current as App)?.ServiceProvider;
                _evaluationLicenseService = serviceProvider?.GetService<IEvaluationLicenseService>();
            }
            catch
            {
                _evaluationLicenseService = null;
            }
            
            // Evaluierungslizenz-Sektion initialisieren
            InitializeEvaluationSection();
            
            // Lizenzverlängerungs-Sektion initialisieren
            InitializeRenewalSection();
            
            // Focus auf das Textfeld setzen
            LicenseKeyTextBox.Focus();
        }

        /// <summary>
        /// Initialisiert die Evaluierungslizenz-Sektion basierend auf der Verfügbarkeit
        /// </summary>
        private void InitializeEvaluationSection()
        {
            // The trial offer needs both an available service and permission from the caller, and
            // is hidden once a trial has been used.
            if (_evaluationLicenseService == null || !_allowEvaluationLicense)
            {
                EvaluationSection.Visibility = Visibility.Collapsed;
                return;
            }
            
            // Prüfen, ob bereits eine Evaluierungslizenz verwendet wurde
            if (_evaluationLicenseService.HasEvaluationLicenseBeenUsed())
            {
                EvaluationSection.Visibility = Visibility.Collapsed;
                return;
            }
            
            // Evaluierungslizenz-Sektion anzeigen
            EvaluationSection.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Initialisiert die Lizenzverlängerungs-Sektion
        /// </summary>
        private void InitializeRenewalSection()
        {
            // Without a service, renewal is always offered because trial use cannot be checked.
            if (_evaluationLicenseService == null)
            {
                RenewalSection.Visibility = Visibility.Visible;
                return;
            }
            
            // Prüfen, ob bereits eine Evaluierungslizenz verwendet wurde
            if (_evaluationLicenseService.HasEvaluationLicenseBeenUsed())
            {
                // Verlängerungssektion anzeigen, da Nutzer bereits Testlizenz verwendet hat
                RenewalSection.Visibility = Visibility.Visible;
                return;
            }
            
            // Verlängerungssektion verstecken, da noch keine Aktivierung stattgefunden hat
            RenewalSection.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Event-Handler für Textänderungen im LicenseKeyTextBox
        /// Formatiert die Eingabe automatisch und validiert den Schlüssel
        /// </summary>
        private void LicenseKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating)
                return;

            // The flag stops reentry: assigning textBox.Text below raises TextChanged again, and
            // without the guard formatting would recurse.
            _isUpdating = true;
            
            var textBox = sender as TextBox;
            var text = textBox.Text;
            
            // Entferne Leerzeichen, Bindestriche und andere Trennzeichen
            string cleanInput = Regex.Replace(text, @"[\s\-]", "").ToUpper();
            
            // Sichere Bereinigung: Entferne alle Zeichen die nicht Buchstaben oder Zahlen sind
            cleanInput = Regex.Replace(cleanInput, @"[^A-Z0-9]", "");
            
            // Formatiere mit Bindestrichen nach je 5 Zeichen
            string formattedText = "";
            for (int i = 0; i < cleanInput.Length; i++)
            {
                // Inserts a hyphen before every fifth character: 12 clean characters become
                // "XXXXX-XXXXX-XX".
                if (i > 0 && i % 5 == 0)
                    formattedText += "-";
                
                formattedText += cleanInput[i];
            }
            
            // Cursor-Position berechnen
            int selectionStart = textBox.SelectionStart;
            // The offset is the length difference between the formatted text and the raw text, so
            // the cursor moves past inserted hyphens; it is clamped to the new length below.
            int addedChars = formattedText.Length - textBox.Text.Length;
            
            // Text aktualisieren
            textBox.Text = formattedText;
            
            // Cursor-Position anpassen
            textBox.SelectionStart = Math.Min(selectionStart + addedChars, formattedText.Length);
            
            // Lizenzschlüssel validieren - jetzt mit dem bereinigten Input
            ValidateLicenseKey(cleanInput);
            
            _isUpdating = false;
        }

        /// <summary>
        /// Event-Handler für Texteingaben im LicenseKeyTextBox
        /// Erlaubt nur Buchstaben A-Z und Zahlen 0-9
        /// </summary>
        private void LicenseKeyTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Prüfe, ob die Eingabe alphanumerisch ist (A-Z, 0-9)
            e.Handled = !Regex.IsMatch(e.Text, @"^[a-zA-Z0-9]+$");
        }
        
        /// <summary>
        /// Event-Handler für KeyDown-Events im LicenseKeyTextBox
        /// </summary>
        private void LicenseKeyTextBox_KeyDown(object sender, KeyEventArgs e)
        {

            
            // Enter-Taste: Aktivieren
            if (e.Key == Key.Enter && ActivateButton.IsEnabled)
            {
                // Enter triggers activation only when validation has enabled the button; the key
                // still falls through to the checks below.
                ActivateButton_Click(sender, new RoutedEventArgs());
            }
            
            // Erlaube Rücktaste und Entfernen
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                e.Handled = false;
                return;
            }
            
            // Erlaube Pfeiltasten links/rechts sowie Pos1 und Ende
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Home || e.Key == Key.End)
            {
                e.Handled = false;
                return;
            }
            
            // Erlaube STRG+X, C, V, A
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.X || e.Key == Key.C || e.Key == Key.V || e.Key == Key.A)
                {
                    e.Handled = false;
                    return;
                }
            }
        }
        
        /// <summary>
        /// Event-Handler für Paste-Operationen im LicenseKeyTextBox
        /// </summary>
        private void LicenseKeyTextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {

            
            // Prüfe, ob die Aktion Einfügen (Paste) ist
            if (e.Command == ApplicationCommands.Paste)
            {
                // Pasted text is cleaned and truncated here, and the default paste is cancelled
                // only when the clipboard had text; an empty clipboard or an exception leaves the
                // normal paste in place.
                try
                {
                    // Hole Text aus der Zwischenablage
                    string clipboardText = Clipboard.GetText();
                    
                    // Prüfe, ob der Text gültige Zeichen enthält
                    if (!string.IsNullOrEmpty(clipboardText))
                    {
                        // Bereinige den Text: Entferne Leerzeichen, ersetze Kleinbuchstaben, etc.
                        string cleanedText = Regex.Replace(clipboardText, @"[\s\-]", "").ToUpper();
                        
                        // Entferne alle ungültigen Zeichen
                        cleanedText = Regex.Replace(cleanedText, @"[^A-Z0-9]", "");
                        
                        // Begrenze die Länge auf max. 160 Zeichen für neue Schlüssel
                        if (cleanedText.Length > 160)
                        {
                            // Caps the key at 160 characters, the longest accepted length.
                            cleanedText = cleanedText.Substring(0, 160);
                        }

                        // Setze den bereinigten Text direkt ins Textfeld
                        (sender as TextBox).Text = cleanedText;
                        (sender as TextBox).SelectionStart = cleanedText.Length;
                        
                        // Verhindere das normale Einfügen, da wir bereits selbst eingefügt haben
                        e.Handled = true;
                    }
                }
                catch (Exception)
                {
                    // Wenn ein Fehler auftritt, lasse die Standard-Einfüge-Operation zu
                    e.Handled = false;
                }
            }
        }

        /// <summary>
        /// Validiert den eingegebenen Lizenzschlüssel
        /// </summary>
        private void ValidateLicenseKey(string cleanKey)
        {
            // Neue Lizenzschlüssel sind 160 Zeichen, aber auch 128 Zeichen (alte Keys) sind noch gültig
            bool validLength = cleanKey.Length == 160 || cleanKey.Length == 128;
            
            // Prüfe nur, ob wir genügend Zeichen haben und ob das Format stimmt (nur A-Z, 0-9)
            bool isValidFormat = Regex.IsMatch(cleanKey, @"^[A-Z0-9]+$") && cleanKey.Length % 32 == 0;
            
            // Only 128 or 160 characters are accepted, both multiples of 32, so the modulo check
            // passes for either length.
            if (validLength && isValidFormat)
            {
                try
                {
                    // WICHTIG: Hier müssen wir die formatierte Version verwenden, damit ReadKey richtig entschlüsseln kann
                    var licInfo = LicenceKeyReader.ReadKey(LicenseKeyTextBox.Text);
                    
                    // Gültigkeit prüfen
                    if (licInfo.ValidUntil > DateTime.Now)
                    {
                        // Valid means the expiry lies strictly after the current local time; an
                        // expired key keeps Activate disabled.
                        ShowStatus(EFontAwesomeIcon.Solid_CheckCircle,
                            "#4CAF50", // Grün
                            $"Gültige Lizenz bis {licInfo.ValidUntil:dd.MM.yyyy}");
                        ActivateButton.IsEnabled = true;
                    }
                    else
                    {
                        ShowStatus(EFontAwesomeIcon.Solid_ExclamationCircle,
                            "#FF9800", // Orange
                            $"Lizenz abgelaufen am {licInfo.ValidUntil:dd.MM.yyyy}");
                        ActivateButton.IsEnabled = false;
                    }
                }
                catch (InvalidLicenceException)
                {
                    ShowStatus(EFontAwesomeIcon.Solid_TimesCircle,
                        "#F44336", // Rot
                        "Lizenzschlüssel ist ungültig oder beschädigt!");
                    ActivateButton.IsEnabled = false;
                }
                catch (Exception)
                {
                    ShowStatus(EFontAwesomeIcon.Solid_TimesCircle,
                        "#F44336", // Rot
                        "Fehler beim Überprüfen des Lizenzschlüssels!");
                    ActivateButton.IsEnabled = false;
                }
            }
            else
            {
                // Nicht gültig oder zu kurz
                if (cleanKey.Length > 0)
                {
                    int charsNeeded;
                    int targetLength;
                    
                    // Bestimme welche Länge benötigt wird
                    if (cleanKey.Length < 128)
                    {
                        targetLength = 128;
                        charsNeeded = 128 - cleanKey.Length;
                    }
                    else
                    {
                        targetLength = 160;
                        charsNeeded = 160 - cleanKey.Length;
                    }
                    
                    ShowStatus(EFontAwesomeIcon.Solid_ClockRotateLeft,
                        "#FF9800", // Orange
                        $"Noch {charsNeeded} Zeichen erforderlich (Ziel: {targetLength})");
                    ActivateButton.IsEnabled = false;
                }
                else
                {
                    // Empty input only disables the button; the previous status message stays
                    // visible.
                    ActivateButton.IsEnabled = false;
                }
            }
        }        /// <summary>
        /// Zeigt eine Statusmeldung unter dem Eingabefeld an
        /// </summary>
        private void ShowStatus(EFontAwesomeIcon icon, string color, string message)
        {
            StatusIcon.Icon = icon;
            
            // Convert color to theme brushes when possible
            SysMediaBrush colorBrush;
            try
            {
                // Use theme-appropriate brushes for semantic colors
                switch (color)
                {
                    case "#4CAF50": // Erfolg/Gültige Lizenz (grün)
                        colorBrush = TryFindResource("SuccessBrush") as SysMediaBrush ?? 
                                   new SysMediaSolidColorBrush(SysColor.FromRgb(76, 175, 80));    // #4CAF50
                        break;
                    case "#FF9800": // Warnung/Fast fertig (orange)
                        colorBrush = TryFindResource("WarningBrush") as SysMediaBrush ?? 
                                   new SysMediaSolidColorBrush(SysColor.FromRgb(255, 152, 0));    // #FF9800
                        break;
                    case "#F44336": // Fehler (rot)
                        colorBrush = TryFindResource("ErrorBrush") as SysMediaBrush ?? 
                                   new SysMediaSolidColorBrush(SysColor.FromRgb(244, 67, 54));    // #F44336
                        break;
                    default:
                        // Fallback to original hex color
                        colorBrush = new SysMediaSolidColorBrush((SysColor)SysColorConverter.ConvertFromString(color));
                        break;
                }
            }
            catch
            {
                // Final fallback
                colorBrush = new SysMediaSolidColorBrush((SysColor)SysColorConverter.ConvertFromString(color));
            }
                
            StatusIcon.Foreground = colorBrush;
            StatusText.Text = message;
            StatusText.Foreground = colorBrush;
            
            StatusPanel.Visibility = Visibility.Visible;
        }



        /// <summary>
        /// Event-Handler für Testlizenz-Button
        /// </summary>
        private void EvaluationButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_evaluationLicenseService == null)
                {
                    DialogService.ShowError(
                        "Der Evaluierungslizenz-Service ist nicht verfügbar.",
                        "Fehler");
                    return;
                }
                
                // Evaluierungslizenz erstellen und aktivieren
                var evaluationLicense = _evaluationLicenseService.CreateEvaluationLicense();
                
                // A null result is treated as "trial already used on this computer".
                if (evaluationLicense != null)
                {
                    // Zeige Bestätigungsdialog für Evaluierungslizenz
                    bool success = EvaluationLicenseActivatedDialog.ShowActivationDialog(evaluationLicense, this);
                    
                    if (success)
                    {
                        // Evaluierungslizenz wurde erfolgreich erstellt
                        IsEvaluationLicense = true;
                        // A fixed placeholder instead of a real key; callers tell it apart through
                        // IsEvaluationLicense.
                        LicenseKey = "EVALUATION_LICENSE";
                        DialogResult = true;
                        Close();
                    }
                }
                else
                {
                    DialogService.ShowInfo(
                        "Es kann nur eine Testlizenz pro Computer erstellt werden.\n\n" +
                        "Falls Sie bereits eine Testlizenz verwendet haben, kontaktieren Sie uns für eine Vollversion.",
                        "Testlizenz nicht verfügbar",
                        "Verstanden",
                        EFontAwesomeIcon.Solid_ClockRotateLeft);
                }
            }
            catch (Exception ex)
            {
                DialogService.ShowError(
                    $"Ein Fehler ist beim Erstellen der Testlizenz aufgetreten:\n{ex.Message}",
                    "Fehler bei Testlizenz-Erstellung");
            }
        }

        /// <summary>
        /// Event-Handler für Lizenzverlängerungs-Button
        /// </summary>
        private void RenewalButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Lizenz-Verlängerungs-Dialog öffnen
                var renewalDialog = new LicenseRenewalDialog
                {
                    Owner = this
                };

                var renewalResult = renewalDialog.ShowDialog();

                if (renewalResult == true)
                {
                    // Lizenz wurde erfolgreich aktualisiert, Dialog schließen
                    DialogResult = false;
                    Close();
                }
            }
            catch (Exception ex)
            {
                DialogService.ShowError(
                    $"Ein Fehler ist bei der Lizenzverlängerung aufgetreten:\n{ex.Message}",
                    "Fehler bei Lizenzverlängerung");
            }
        }

        /// <summary>
        /// Event-Handler für den Aktivieren-Button
        /// </summary>
        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns the hyphenated text from the box, not the cleaned key.
            LicenseKey = LicenseKeyTextBox.Text;
            IsEvaluationLicense = false; // Normale Lizenz
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Event-Handler für den Abbrechen-Button
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        
        /// <summary>
        /// Zeigt den Lizenzschlüssel-Eingabedialog an
        /// </summary>
        /// <param name="owner">Eigentümer-Fenster</param>
        /// <param name="allowEvaluationLicense">Ob Evaluierungslizenzen angezeigt werden sollen</param>
        /// <returns>Der eingegebene Lizenzschlüssel oder null bei Abbruch</returns>
        public static string? ShowLicenseDialog(Window? owner = null, bool allowEvaluationLicense = true)
        {
            var dialog = new LicenseKeyDialog(allowEvaluationLicense);
            if (owner != null)
                dialog.Owner = owner;
                
            dialog.ShowDialog();
            
            // Cancelling or closing with the window button gives null; only a true result passes
            // the key on.
            return dialog.DialogResult == true ? dialog.LicenseKey : null;
        }
        
        /// <summary>
        /// Zeigt den Lizenzschlüssel-Eingabedialog an und gibt zusätzlich an, ob es sich um eine Evaluierungslizenz handelt
        /// </summary>
        /// <param name="owner">Eigentümer-Fenster</param>
        /// <param name="allowEvaluationLicense">Ob Evaluierungslizenzen angezeigt werden sollen</param>
        /// <returns>Tuple mit licenseKey und isEvaluationLicense</returns>
        public static (string? licenseKey, bool isEvaluationLicense) ShowLicenseDialogExtended(Window? owner = null, bool allowEvaluationLicense = true)
        {
            var dialog = new LicenseKeyDialog(allowEvaluationLicense);
            if (owner != null)
                dialog.Owner = owner;
                
            dialog.ShowDialog();
            
            // Cancelling gives (null, false); a trial gives the placeholder key with true.
            return dialog.DialogResult == true ? (dialog.LicenseKey, dialog.IsEvaluationLicense) : (null, false);
        }
    }
} 
