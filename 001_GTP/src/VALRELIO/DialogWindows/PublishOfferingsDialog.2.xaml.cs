using System.Windows;
using System.Windows.Controls;
using VALRELIO.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Windows.Controls;

namespace VALRELIO.DialogWindows;

/// <summary>
/// View-only dialog for previewing the offerings about to be
/// published to the public site. Loads its data through the view model
/// and keeps the current row scrolled into view.
/// </summary>
public partial class PublishOfferingsDialog : Window
{
    private readonly PublishOfferingsDialogViewModel _viewModel;

    public PublishOfferingsDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        _viewModel = ((App)Application.Current).ServiceProvider
            .GetRequiredService<PublishOfferingsDialogViewModel>();

        DataContext = _viewModel;
        _viewModel.DialogWindow = this;

        _viewModel.PropertyChanged += (s, e) =>
        {
            // Only a non-null current row is scrolled to; clearing the selection leaves the grid
            // where it is.
            if (e.PropertyName == nameof(PublishOfferingsDialogViewModel.CurrentItem) &&
                _viewModel.CurrentItem != null)
            {
                // Deferred at Background priority so the grid has laid out the new rows before
                // scrolling; the check is repeated because the row may be cleared meanwhile.
                Dispatcher.InvokeAsync(() =>
                {
                    if (_viewModel.CurrentItem != null)
                        OfferingsGrid.ScrollIntoView(_viewModel.CurrentItem);
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        };

        Loaded += async (s, e) =>
        {
            // Yielding first lets the window render before loading starts.
            await System.Windows.Threading.Dispatcher.Yield();
            await _viewModel.LoadDataAsync();
        };
    }
}
