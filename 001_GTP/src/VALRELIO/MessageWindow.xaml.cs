/*
 * Shows a message with up to three buttons, like a message box but with the app's themed title
 * bar. The constructor attaches the window to an owner when it can, sets centering, fills the
 * text, and sets button labels and visibility from the requested MessageBoxButton. Each click
 * handler sets DialogResult and closes, so callers read the choice from ShowDialog.
 */
using VALRELIO.Extensions;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VALRELIO;

public partial class MessageWindow : Window
{
    public MessageWindow(Window mainWindow, string message, MessageBoxButton messageBoxButton)
    {
        InitializeComponent();
        WindowExtensions.ApplyThemeTitleBar(this);
        // Assigning Owner can throw, for example when the given window was never shown; the error
        // is ignored and the check below then centers on screen.
        try
        {
            Owner = mainWindow;
        }
        catch (Exception)
        {
        }
        if (Owner == null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        MessageTextBlock.Text = message;
        MessageTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
        // Hidden buttons keep their layout space, unlike Collapsed. Labels are German. For
        // OKCancel, CancelButton keeps whatever content the XAML gives it.
        switch (messageBoxButton)
        {
            case MessageBoxButton.OK:
            {
                PositiveButton.Content = "OK";
                NegativeButton.Visibility = Visibility.Hidden;
                CancelButton.Visibility = Visibility.Hidden;
                return;
            }
            case MessageBoxButton.OKCancel:
            {
                PositiveButton.Content = "OK";
                NegativeButton.Visibility = Visibility.Hidden;
                return;
            }
            case MessageBoxButton.YesNoCancel:
            {
                PositiveButton.Content = "Ja";
                NegativeButton.Content = "Nein";
                return;
            }
            case MessageBoxButton.YesNo:
            {
                PositiveButton.Content = "Ja";
                NegativeButton.Content = "Nein";
                CancelButton.Visibility = Visibility.Hidden;
                return;
            }
        }
    }

    /// <summary>
    /// DialogResult true, false and null map to the positive, negative and cancel buttons.
    /// </summary>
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

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = null;
        Close();
    }
}
