/*
 * Asks the user to confirm switching to NewMode and reports the answer through DialogResult.
 */
using GTP.Config;
using GTP.Extensions;
using System.Windows;

namespace GTP.DialogWindows
{
    public partial class ThemeModeChangeDialog : Window
    {
        public ThemeMode NewMode { get; }

        /// <summary>
        /// German adjective for the dialog text, bound through DataContext = this; any mode other
        /// than Dark yields "hellen".
        /// </summary>
        public string NewModeName => NewMode == ThemeMode.Dark ? "dunklen" : "hellen";

        public ThemeModeChangeDialog(ThemeMode newMode)
        {
            NewMode = newMode;
            InitializeComponent();
            DataContext = this;

            this.ApplyThemeTitleBar();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
