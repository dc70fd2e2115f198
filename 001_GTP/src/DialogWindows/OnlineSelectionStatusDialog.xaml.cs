/*
 * Shows the status of pupils' online selections. The view model is resolved from the application's
 * service provider, bound as DataContext and given a reference back to the window, and it loads
 * its data after the window has loaded and pending dispatcher work has run.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Windows.Controls;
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
        
        _viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<OnlineSelectionStatusDialogViewModel>();
        DataContext = _viewModel;
        _viewModel.DialogWindow = this;

        // Load data when window is loaded
        Loaded += async (s, e) =>
        {
            await System.Windows.Threading.Dispatcher.Yield();
            await _viewModel.LoadDataAsync();
        };
    }
}
