using System.Windows;
using GTP.Entities;
using GTP.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog window for retracting offerings from all classes
/// </summary>
public partial class RetractOfferingsDialog : Window
{
    /// <summary>
    /// The view model comes from the DI container, so it must be registered there or
    /// GetRequiredService throws.
    /// </summary>
    private RetractOfferingsDialogViewModel? _viewModel;

    public RetractOfferingsDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        
        // Get ViewModel from DI container
        _viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<RetractOfferingsDialogViewModel>();
        DataContext = _viewModel;
        
        // Set dialog window reference for closing
        _viewModel.DialogWindow = this;
        
        // Auto-scroll log when new messages are added
        _viewModel.LogMessages.CollectionChanged += (s, e) =>
        {
            // Background priority runs the scroll after the new log entry has been laid out, so
            // the view lands on the last line.
            Dispatcher.InvokeAsync(() =>
            {
                LogScrollViewer.ScrollToBottom();
            }, System.Windows.Threading.DispatcherPriority.Background);
        };
        
        // Dispatcher.Yield lets the window render once before loading starts, so the empty dialog
        // appears before the log fills.
        Loaded += async (s, e) =>
        {
            // Wait for render + async data loading
            await System.Windows.Threading.Dispatcher.Yield();
            await _viewModel.LoadDataAsync();
        };
    }
}
