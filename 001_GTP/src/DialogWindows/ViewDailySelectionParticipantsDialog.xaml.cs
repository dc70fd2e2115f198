/*
 * Window for one offering's participant list. It builds its own view model with itself as owner,
 * so the view model's confirm and error dialogs attach to this window. Changed tells the caller
 * whether any choice was cancelled while the window was open.
 */
using System.Windows;
using GTP.Extensions;
using GTP.Services.OnlineParentApp;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog: Teilnehmer je Angebot aus dem Tageswahl-Verzeichnis ansehen.
/// </summary>
public partial class ViewDailySelectionParticipantsDialog : Window
{
    private readonly ViewDailySelectionParticipantsDialogViewModel _viewModel;

    public bool Changed => _viewModel.Changed;

    public ViewDailySelectionParticipantsDialog(DailySelectionOfferingItem offering, OnlineParentAppApiClient apiClient)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        _viewModel = new ViewDailySelectionParticipantsDialogViewModel(offering, apiClient, this);
        DataContext = _viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
