/*
 * Shows a modal prompt with a message and one text input, plus a second labelled input when a
 * sub-message is given. OK and Cancel set the dialog result and close. ShowDialogAndReturnValue
 * turns that result into a one- or two-element string array, or null when the dialog is cancelled
 * or the first input is blank.
 */
using System.Windows;
using GTP.Extensions;

namespace GTP;

/// <summary>
/// InputDialog.xaml 的互動邏輯
/// </summary>
public partial class InputDialog
{
    public InputDialog(Window mainWindow, string message, string? subMessage = null)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // If setting Owner throws, the exception is swallowed and Owner stays unset, so the next
        // line centers the dialog on the screen instead.
        try
        {
            Owner = mainWindow;
        }
        catch (Exception)
        {
            // ignored
        }

        WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        MessageTextBlock.Text = message;

        // SubInputBorder's visibility also acts as the flag that ShowDialogAndReturnValue reads to
        // decide whether to return the second input.
        if (string.IsNullOrEmpty(subMessage))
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

    public string[]? ShowDialogAndReturnValue()
    {
        var dialogResult = ShowDialog();
        // ShowDialog returns a nullable bool, and a null result is treated the same as Cancel.
        if (dialogResult ?? false)
        {
            // Only the first input is checked; the second input is returned even when it is empty.
            if (string.IsNullOrWhiteSpace(InputTextBox.Text))
                return null;
            
            return SubInputBorder.Visibility == Visibility.Collapsed ? [InputTextBox.Text] : [InputTextBox.Text, SubInputTextBox.Text];
        }
        return null;
    }
}
