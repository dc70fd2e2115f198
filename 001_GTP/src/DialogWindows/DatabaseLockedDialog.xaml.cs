/*
 * Shows a fixed notice that the database is in use at another workstation; its only button closes
 * the window with a true dialog result.
 */
using FontAwesome6;
using Telerik.Windows.Controls;
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class DatabaseLockedDialog : Window
    {
        public DatabaseLockedDialog()
        {
            this.InitializeComponent();
            this.ApplyThemeTitleBar();
        }

        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
