/*
 * Runs the screen that publishes regular offerings, with the same structure as the ad-hoc dialog.
 * The view model comes from the service provider and becomes the DataContext, and it gets this
 * window as DialogWindow. A change to CurrentItem scrolls its row into view in OfferingsGrid. The
 * data loads asynchronously once the window is loaded.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class PublishOfferingsDialog : Window
    {
        private PublishOfferingsDialogViewModel _viewModel;

        public PublishOfferingsDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            _viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<PublishOfferingsDialogViewModel>();
            DataContext = _viewModel;
            _viewModel.DialogWindow = this;
            
            // Bei Änderung von CurrentItem die Zeile im Grid sichtbar machen
            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PublishOfferingsDialogViewModel.CurrentItem) && _viewModel.CurrentItem != null)
                {
                    // Scrolling is queued at Background priority, so it runs after the grid has
                    // processed the change to CurrentItem and finished layout.
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (_viewModel.CurrentItem != null)
                            OfferingsGrid.ScrollIntoView(_viewModel.CurrentItem);
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            };
            Loaded += async (s, e) =>
            {
                // Loading is started from Loaded rather than from the constructor, so the window
                // is already shown when the load begins.
                await Dispatcher.Yield();
                await _viewModel.LoadDataAsync();
            };
        }
    }

}
