/*
 * Asks for one or two lines of text in a modal dialog and returns them as an array from
 * ShowDialogAndReturnValue. The second field appears only when a non-empty subMessage is passed.
 * Its visibility later decides whether one or two values come back.
 */
using GTP.Helpers;
using System;
using System.Windows;

namespace GTP
{
    public partial class InputDialog : Window
    {
        public InputDialog(Window mainWindow, string message, string subMessage = null)
        {
            InitializeComponent();
            GTP.Extensions.WindowExtensions.ApplyThemeTitleBar(this);
            
            // Owner-Fenster setzen für korrektes Theming, aber nur wenn es noch existiert
            try 
            { 
                if (mainWindow != null)
                    Owner = mainWindow; 
            } 
            catch (Exception) 
            {
                // Owner-Fenster ist nicht mehr verfügbar, ignorieren
            }
            
            // WindowStartupLocation muss NACH Owner-Setzung gesetzt werden
            WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            MessageTextBlock.Text = message;
            if (String.IsNullOrEmpty(subMessage))
            {
                SubMessageTextBlock.Visibility = Visibility.Collapsed;
                SubInputBorder.Visibility = Visibility.Collapsed;
                
            }
            else
            {
                SubMessageTextBlock.Text = subMessage;
                SubMessageTextBlock.Visibility = Visibility.Visible;
                SubInputBorder.Visibility = Visibility.Visible;
                
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Shows the dialog modally and returns null on cancel, or when the first field is blank or
        /// whitespace even if the second is filled. Otherwise the array holds the untrimmed first
        /// text and, when the second field is visible, its text too, which may be empty.
        /// </summary>
        public string[] ShowDialogAndReturnValue()
        {
            var result = ShowDialog();

            if (result.HasValue && result.Value && !String.IsNullOrWhiteSpace(InputTextBox.Text))
            {
                if (SubInputBorder.Visibility == Visibility.Collapsed)
                    return new string[] { InputTextBox.Text };
                return new string[] { InputTextBox.Text, SubInputTextBox.Text };
            }
            return null;
        }
    }
}
