/*
 * Shows one of a teacher's personnel documents (PDF) from the bytes held in memory; nothing is
 * written to disk. The title is the document's title.
 */
using System.Windows;
using GTP.Extensions;
using GTP.Services;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;

namespace GTP.DialogWindows;

public partial class TeacherDocumentPreviewWindow : Window
{
    public TeacherDocumentPreviewWindow(Window? owner, byte[] content, string title)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        if (owner != null)
        {
            Owner = owner;
        }
        WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Title = string.IsNullOrWhiteSpace(title) ? "Dokument" : title;

        try
        {
            using var stream = new MemoryStream(content);
            PdfViewer.Document = new PdfFormatProvider().Import(stream, TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            DialogService.ShowError($"Das Dokument konnte nicht angezeigt werden: {ex.Message}", "PDF öffnen");
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
