using System;
using System.Windows;
using System.Windows.Input;
using GTP.Extensions;
using GTP.Licence;
using GTP.Services;
using GTP.Utils;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaction logic for LicenseActivationSuccessDialog.xaml
    /// </summary>
    public partial class LicenseActivationSuccessDialog : Window
    {
        /// <summary>
        /// Konstruktor des LicenseActivationSuccessDialog
        /// </summary>
        /// <param name="licenseInfo">Lizenz-Informationen</param>
        public LicenseActivationSuccessDialog(LicenceInformation licenseInfo)
        {
            InitializeComponent();
            
            // Enable dark/light theme support for title bar
            this.ApplyThemeTitleBar();

            // Lizenz-Informationen anzeigen
            DisplayLicenseInformation(licenseInfo);
        }

        /// <summary>
        /// Zeigt die Lizenz-Informationen in der UI an
        /// </summary>
        /// <param name="licenseInfo">Die anzuzeigenden Lizenz-Informationen</param>
        private void DisplayLicenseInformation(LicenceInformation licenseInfo)
        {
            // A null licence shows "Unbekannt" in all three fields instead of throwing.
            if (licenseInfo != null)
            {
                LicenseOwnerText.Text = licenseInfo.LicenceOwner ?? "Unbekannt";
                // The date is always shown as day.month.year, for example 31.12.2025, whatever the
                // current culture.
                ValidUntilText.Text = licenseInfo.ValidUntil.ToString("dd.MM.yyyy");
                VersionText.Text = licenseInfo.Version ?? "Unbekannt";
            }
            else
            {
                LicenseOwnerText.Text = "Unbekannt";
                ValidUntilText.Text = "Unbekannt";
                VersionText.Text = "Unbekannt";
            }
        }

        /// <summary>
        /// Event-Handler für den OK-Button
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true is what makes ShowSuccessDialog return true; closing
            // any other way yields false.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Zeigt den Lizenz-Erfolgsdialog an
        /// </summary>
        /// <param name="licenseInfo">Lizenz-Informationen</param>
        /// <param name="owner">Eigentümer-Fenster</param>
        /// <returns>True wenn erfolgreich angezeigt</returns>
        public static bool ShowSuccessDialog(LicenceInformation licenseInfo, Window owner = null)
        {
            var dialog = new LicenseActivationSuccessDialog(licenseInfo);
            // Falls back to a helper-chosen owner when none is passed, so the dialog still centres
            // on an owner window as CenterOwner in the XAML expects.
            dialog.Owner = owner ?? WindowHelper.GetSafeOwner();
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Event-Handler für Tastatureingaben
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            
            // Tastatur-Eventhandler für Escape-Taste hinzufügen
            this.KeyDown += (sender, args) =>
            {
                // Escape goes through the same handler as OK, so it also reports success to the
                // caller.
                if (args.Key == Key.Escape)
                {
                    CloseButton_Click(sender, new RoutedEventArgs());
                }
            };
        }
    }
} 
