/*
 * Asks a yes/no question with a caller-supplied title, message, button texts and icon, and reports
 * the answer both through DialogResult and through the optional ResultCallback. The XAML binds to
 * the window's own properties, the button handlers set the result and call the callback, and
 * OnClosed reports false for any close that set no result.
 */
using System.Windows;
using FontAwesome6;
using GTP.Extensions;
using Telerik.Windows.Controls;

namespace GTP.DialogWindows;

/// <summary>
/// A simple confirmation dialog with Yes/No buttons
/// </summary>
public partial class ConfirmDialog : Window
{
    /// <summary>
    /// The message to display
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// The Yes button text
    /// </summary>
    public string ConfirmButtonText { get; set; } = "Ja";

    /// <summary>
    /// The No button text
    /// </summary>
    public string CancelButtonText { get; set; } = "Nein";

    /// <summary>
    /// Callback to invoke with the result
    /// </summary>
    public Action<bool> ResultCallback { get; set; }

    /// <summary>
    /// Constructor for the confirmation dialog
    /// </summary>
    /// <param name="title">The dialog title</param>
    /// <param name="message">The message to show</param>
    /// <param name="confirmText">Text for the Yes button</param>
    /// <param name="cancelText">Text for the No button</param>
    /// <param name="icon">The icon displayed in the dialog header</param>
    public ConfirmDialog(string title, string message,
        string confirmText = "Ja", string cancelText = "Nein",
        EFontAwesomeIcon icon = EFontAwesomeIcon.Solid_CircleQuestion)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        Title = title;
        Message = message;
        ConfirmButtonText = confirmText;
        CancelButtonText = cancelText;

        // The bindings read the message and button texts from these properties; they raise no
        // change notification, so assigning them after construction does not update the window.
        DataContext = this;

        // Icon muss nach InitializeComponent gesetzt werden,
        // da x:Name-Felder erst durch InitializeComponent verfuegbar werden
        if (IconElement != null)
            IconElement.Icon = icon;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult before Close lets OnClosed see a value and skip its own call, so
        // the callback fires exactly once; this requires the dialog to be shown with ShowDialog.
        DialogResult = true;
        ResultCallback?.Invoke(true);
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Also reached by Escape, since the cancel button has IsCancel set.
        DialogResult = false;
        ResultCallback?.Invoke(false);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        // If closed without explicit button click, treat as cancel
        if (!DialogResult.HasValue)
        {
            // Covers the title-bar close button and Close calls from code that set no result; the
            // callback then receives false.
            ResultCallback?.Invoke(false);
        }
    }
}
