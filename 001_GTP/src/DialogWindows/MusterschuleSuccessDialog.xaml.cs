/*
 * Shows a modal success message whose OK button closes it with DialogResult true.
 * ShowSuccessDialog picks an owner window and returns the dialog result.
 */
using System.Windows;
using GTP.Extensions;
using GTP.Utils;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaction logic for MusterschuleSuccessDialog.xaml
    /// </summary>
    public partial class MusterschuleSuccessDialog : Window
    {
        public MusterschuleSuccessDialog()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        public static bool? ShowSuccessDialog(Window? owner = null)
        {
            var dialog = new MusterschuleSuccessDialog
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };
            return dialog.ShowDialogWithTheme();
        }
    }
}
