/*
 * Hosts the online import view. The view model comes from the app's service container, gets a
 * reference back to this window, and loads its selections after the window appears. Whenever
 * CurrentItem changes, the grid scrolls to it.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.DialogWindows;

public partial class OnlineImportDialog : Window
{
    public OnlineImportDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // Get ViewModel from DI
        var viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<OnlineImportDialogViewModel>();
        DataContext = viewModel;
        viewModel.DialogWindow = this;

        // Scroll zur aktuellen Selektion wenn diese sich im Grid ändert
        viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(OnlineImportDialogViewModel.CurrentItem) && viewModel.CurrentItem != null)
            {
                // Deferred at Background priority so the grid can lay out rows first; CurrentItem
                // is checked again because it may be null by then.
                Dispatcher.InvokeAsync(() =>
                {
                    if (viewModel.CurrentItem != null)
                    {
                        ImportItemsGrid.ScrollIntoView(viewModel.CurrentItem);
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        };

        Loaded += async (s, e) =>
        {
            // Warte bis die UI vollständig geladen ist bevor Daten geladen werden
            await System.Windows.Threading.Dispatcher.Yield();
            await viewModel.LoadSelectionsAsync();
        };
    }

}
