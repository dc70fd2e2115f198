/*
 * Replaces the standard message box with a themed modal window that maps a MessageBoxButton choice
 * onto three buttons. Each button closes the window with its own DialogResult: Ja or OK sets true,
 * Nein sets false, Abbrechen leaves it null. The window must be shown with ShowDialog, since
 * setting DialogResult on a modeless window throws.
 */
using GTP.Helpers;
using System;
using System.Windows;

namespace GTP
{
    public partial class MessageWindow : Window
    {
        public MessageWindow(Window mainWindow, string message, MessageBoxButton messageBoxButton)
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
            if (Owner == null)
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            else
                WindowStartupLocation = WindowStartupLocation.CenterOwner;

            MessageTextBlock.Text = message;
            MessageTextBlock.HorizontalAlignment = HorizontalAlignment.Left;
            // OK shows only the positive button, OKCancel drops Nein, YesNo drops Abbrechen, and
            // YesNoCancel keeps all three. Any other value leaves the buttons as declared, with no
            // text on the positive one.
            switch (messageBoxButton)
            {
                case MessageBoxButton.OK:
                    PositiveButton.Content = "OK";
                    NegativeButton.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.OKCancel:
                    PositiveButton.Content = "OK";
                    NegativeButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNoCancel:
                    PositiveButton.Content = "Ja";
                    NegativeButton.Content = "Nein";
                    break;
                case MessageBoxButton.YesNo:
                    PositiveButton.Content = "Ja";
                    NegativeButton.Content = "Nein";
                    CancelButton.Visibility = Visibility.Collapsed;
                    break;
            }
        }
        private void PositiveButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void NegativeButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Sets null rather than false, which keeps a cancel apart from the Nein answer.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = null;
            Close();
        }

    }
}
