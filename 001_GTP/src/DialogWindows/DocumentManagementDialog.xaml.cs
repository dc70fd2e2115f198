/*
 * Window of the online document store for parents. It binds to the view model handed in and gives
 * it itself as DialogWindow, which the view model uses as owner for its messages, as owner of the
 * editor window and to close.
 */
using System.Windows;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.DialogWindows;

public partial class DocumentManagementDialog : Window
{
    public DocumentManagementDialog(DocumentManagementDialogViewModel viewModel)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        DataContext = viewModel;
        viewModel.DialogWindow = this;
    }
}
