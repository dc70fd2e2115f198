/*
 * First-start welcome: a short introduction and the choice between the sample school
 * ("Musterschule") and an empty installation (WelcomeStep7). "Los geht's" closes with
 * DialogResult true and the choice in ShouldImportMusterschule; "Später" closes with false, so the
 * welcome appears again at the next start.
 */
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows.Welcome
{
    public partial class WelcomeDialog : Window
    {
        public WelcomeDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
        }

        /// <summary>
        /// True when the sample school was chosen in the start option step.
        /// </summary>
        public bool ShouldImportMusterschule => StartOptionStep.ShouldImportMusterschule;

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
