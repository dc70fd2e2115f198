/*
 * Shows a text and an endless progress bar centred on the given owner window; it stays open until
 * the caller closes it.
 */
using GTP.Extensions;
using System.Windows;
using GTP.Windows;

namespace GTP
{
    public partial class ProgressWindow : Window
    {
        public ProgressWindow(Window mainWindow ,string text)
        {
            InitializeComponent();
            GTP.Extensions.WindowExtensions.ApplyThemeTitleBar(this);
            Text.Text = text;
            // Owner bedeutet nicht, dass eine Nachricht im Hauptfenster angezeigt wird, es ist nur für das Closing wichtig
            // wenn man den Owner setzt.
            Owner = mainWindow;
            // CenterOwner relies on the Owner set just above.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
