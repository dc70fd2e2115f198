/*
 * Opens a viewer window that loads the manual PDF from the URL the manual service returns. Like
 * the message dialog, it tries to take the given window as owner and centers on it, or on the
 * screen if that fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VALRELIO.Extensions;
using Telerik.Windows.Documents.Fixed;

namespace VALRELIO;

public partial class PDFWindow : Window
{
    public PDFWindow(Window mainWindow)
    {
        InitializeComponent();
        WindowExtensions.ApplyThemeTitleBar(this);
        try
        {
            Owner = mainWindow;
        }
        catch (Exception)
        {
        }
        if (Owner == null)
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var url = Config.ServiceLocator.ManualService.GetManualUrl();
        // UriKind.Absolute makes Uri throw UriFormatException for a relative or malformed URL.
        PdfViewer.DocumentSource = new PdfDocumentSource(new Uri(url,UriKind.Absolute));
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is TextBox textBox && e.Key == Key.Enter)
        {
            // Pushes the typed text to the bound source on Enter, instead of waiting for focus to
            // leave the box.
            textBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
    }
}
