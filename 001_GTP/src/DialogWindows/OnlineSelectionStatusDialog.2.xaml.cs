/*
 * Takes its view model from the app's service container, binds it and hands it this window, then
 * loads the data once the window has loaded.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.DialogWindows;

public partial class OnlineSelectionStatusDialog : Window
{
    private OnlineSelectionStatusDialogViewModel _viewModel;

    public OnlineSelectionStatusDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // Get ViewModel from DI
        _viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<OnlineSelectionStatusDialogViewModel>();
        DataContext = _viewModel;
        _viewModel.DialogWindow = this;

        Loaded += async (s, e) =>
        {
            // Warte bis die UI vollständig geladen ist bevor Daten geladen werden
            await System.Windows.Threading.Dispatcher.Yield();
            await _viewModel.LoadDataAsync();
        };
    }
}
