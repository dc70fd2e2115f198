/*
 * Shows a window reporting how many codes were registered, and sets its DataContext to itself so
 * the XAML can bind to the count passed in.
 */
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class CodesRegisteredSuccessDialog : Window
    {
        public int CodesCount { get; set; }

        public CodesRegisteredSuccessDialog(int codesCount)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            CodesCount = codesCount;
            DataContext = this;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
