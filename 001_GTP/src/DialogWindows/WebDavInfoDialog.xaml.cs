/*
 * Modal notice with an OK button and a checkbox. After it closes, the caller reads DoNotShowAgain
 * to decide whether to show the notice again.
 */
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog für WebDAV-Info Anzeige (Spenden-Hinweis)
/// </summary>
public partial class WebDavInfoDialog : Window
{
    /// <summary>
    /// Konstruktor
    /// </summary>
    public WebDavInfoDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
    }

    /// <summary>
    /// Erneute Anzeige blockieren
    /// </summary>
    public bool DoNotShowAgain => DoNotShowAgainCheckBox.IsChecked == true;

    /// <summary>
    /// OK-Button geklickt
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
