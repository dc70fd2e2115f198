using GTP.Extensions;
using GTP.Licence;
using GTP.Utils;
using System;
using System.Windows;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog zur Anzeige nach Aktivierung einer Evaluierungslizenz
    /// </summary>
    public partial class EvaluationLicenseActivatedDialog : Window
    {
        private readonly LicenceInformation _licenseInfo;

        /// <summary>
        /// Konstruktor für den EvaluationLicenseActivatedDialog
        /// </summary>
        /// <param name="licenseInfo">Die Lizenzinformationen</param>
        public EvaluationLicenseActivatedDialog(LicenceInformation licenseInfo)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            _licenseInfo = licenseInfo ?? throw new ArgumentNullException(nameof(licenseInfo));
            InitializeLicenseDisplay();
        }

        /// <summary>
        /// Initialisiert die Anzeige der Lizenzinformationen
        /// </summary>
        private void InitializeLicenseDisplay()
        {
            try
            {
                // Lizenz-Informationen anzeigen
                LicenseOwnerText.Text = _licenseInfo.LicenceOwner;
                ValidUntilText.Text = _licenseInfo.ValidUntil.ToString("dddd, dd.MM.yyyy HH:mm");
                
                // Verbleibende Tage berechnen
                var remainingTime = _licenseInfo.ValidUntil - DateTime.Now;
                if (remainingTime.TotalDays > 0)
                {
                    var days = (int)remainingTime.TotalDays;
                    var hours = remainingTime.Hours;
                    
                    if (days > 0)
                    {
                        RemainingTimeText.Text = $"{days} Tag{(days == 1 ? "" : "e")}, {hours} Stunde{(hours == 1 ? "" : "n")}";
                    }
                    else
                    {
                        RemainingTimeText.Text = $"{hours} Stunde{(hours == 1 ? "" : "n")}, {remainingTime.Minutes} Minuten";
                    }
                }
                else
                {
                    RemainingTimeText.Text = "Abgelaufen";
                }
                
                VersionText.Text = $"{_licenseInfo.Version} (Evaluierung)";
            }
            catch (Exception)
            {
                // Fallback bei Fehlern
                LicenseOwnerText.Text = "Unbekannt";
                ValidUntilText.Text = "Unbekannt";
                RemainingTimeText.Text = "Unbekannt";
                VersionText.Text = "Unbekannt";
            }
        }

        /// <summary>
        /// Behandelt den Click-Event des Fortfahren-Buttons
        /// </summary>
        /// <param name="sender">Der Sender</param>
        /// <param name="e">Event-Argumente</param>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Behandelt den Click-Event des Später-Buttons
        /// </summary>
        /// <param name="sender">Der Sender</param>
        /// <param name="e">Event-Argumente</param>
        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Zeigt den Dialog modal an
        /// </summary>
        /// <param name="licenseInfo">Die Lizenzinformationen</param>
        /// <param name="owner">Das übergeordnete Fenster</param>
        /// <returns>True wenn der Benutzer fortfahren möchte, False bei Abbruch</returns>
        public static bool ShowActivationDialog(LicenceInformation licenseInfo, Window owner = null)
        {
            var dialog = new EvaluationLicenseActivatedDialog(licenseInfo)
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };
            
            return dialog.ShowDialog() == true;
        }
    }
}
