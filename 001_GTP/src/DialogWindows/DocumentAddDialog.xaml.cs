/*
 * Editor window of the document store ("Dokument erstellen/bearbeiten"). It binds to the same
 * DocumentManagementDialogViewModel as the list; the view model's save command closes it after a
 * successful save, "Abbrechen" closes it without saving.
 */
using System.Windows;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.DialogWindows;

public partial class DocumentAddDialog : Window
{
    public DocumentAddDialog(DocumentManagementDialogViewModel viewModel)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        DataContext = viewModel;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
