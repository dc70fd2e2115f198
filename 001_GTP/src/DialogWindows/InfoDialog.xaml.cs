/*
 * Shows a message dialog with a title, text, button caption and icon. The window binds to its own
 * properties through DataContext, and the OK button closes it with a true result.
 */
using FontAwesome6;
using GTP.Extensions;
using System.Windows;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaction logic for InfoDialog.xaml
    /// </summary>
    public partial class InfoDialog : Window
    {
        public string Message { get; set; }
        public string OkButtonText { get; set; } = "OK";

        public InfoDialog(string title, string message, string okButtonText = "OK", EFontAwesomeIcon icon = EFontAwesomeIcon.Solid_Comments)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            Title = title;
            Message = message;
            OkButtonText = okButtonText;
            // Set after the properties are assigned, so the bindings read their final values.
            DataContext = this;
            if (IconElement != null)
            {
                IconElement.Icon = icon;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
