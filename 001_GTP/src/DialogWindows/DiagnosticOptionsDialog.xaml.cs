/*
 * Asks whether a diagnostic package should include the database and be sent to support, with an
 * info text that follows the send choice. The choices are copied into read-only properties only
 * when OK is pressed.
 */
using GTP.Extensions;
using System.Windows;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog for configuring diagnostic log export options
    /// </summary>
    public partial class DiagnosticOptionsDialog : Window
    {
        /// <summary>
        /// Whether to include the database file in the diagnostic package
        /// </summary>
        public bool IncludeDatabase { get; private set; }

        /// <summary>
        /// Whether to automatically send logs to support
        /// </summary>
        public bool SendToSupport { get; private set; }

        public DiagnosticOptionsDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            // Initialize state
            if (SendToSupportCheckBox.IsChecked == true)
            {
                // Sets the info text for the checkbox's initial state, since the change handler
                // may have skipped it during loading.
                SendInfoText.Text = "Das Diagnose-Paket wird sicher verschlüsselt an den Ganztagsplaner-Support übertragen.";
            }
        }

        private void SendToSupportCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSendInfoText();
        }

        private void UpdateSendInfoText()
        {
            // A checkbox event can fire while InitializeComponent is still loading the markup,
            // before both named controls are assigned.
            if (SendInfoText == null || SendToSupportCheckBox == null) return;

            if (SendToSupportCheckBox.IsChecked == true)
            {
                SendInfoText.Text = "Das Diagnose-Paket wird sicher verschlüsselt an den Ganztagsplaner-Support übertragen.";
            }
            else
            {
                SendInfoText.Text = "Das Diagnose-Paket wird nur lokal gespeichert. Sie können es dann manuell per E-Mail versenden.";
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate state counts as unchecked. Cancel never
            // sets these properties, so both stay false.
            IncludeDatabase = IncludeDatabaseCheckBox.IsChecked == true;
            SendToSupport = SendToSupportCheckBox.IsChecked == true;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
