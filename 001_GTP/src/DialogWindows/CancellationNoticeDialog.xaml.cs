/*
 * Window of the cancellation notice ("Ausfallmeldung"): choose the offering and date, see who is
 * mailed, send, and optionally post and withdraw the online notice. Everything runs in the
 * CancellationNoticeViewModel handed in; the window only closes itself, which is refused while
 * the e-mails are being sent.
 */
using System.ComponentModel;
using System.Windows;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.DialogWindows;

public partial class CancellationNoticeDialog : Window
{
    private readonly CancellationNoticeViewModel _viewModel;

    public CancellationNoticeDialog(CancellationNoticeViewModel viewModel)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing in the middle of sending would leave some parents uninformed.
        e.Cancel = _viewModel.IsSending;
        base.OnClosing(e);
    }
}
