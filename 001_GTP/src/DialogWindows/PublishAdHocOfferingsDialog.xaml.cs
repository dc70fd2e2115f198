/*
 * Runs the screen that publishes ad-hoc offerings. The window takes its view model from the
 * application's service provider, binds to it and passes itself to it as DialogWindow. Loading
 * starts only after the window has loaded. While the view model moves CurrentItem, the window
 * scrolls the matching grid row into view.
 */
using GTP.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Threading;

namespace GTP.DialogWindows
{
    public partial class PublishAdHocOfferingsDialog : Window
    {
        private PublishAdHocOfferingsDialogViewModel _viewModel;

        public PublishAdHocOfferingsDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            // GetRequiredService throws if the view model type is not registered, so the dialog
            // cannot be built without it.
            _viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<PublishAdHocOfferingsDialogViewModel>();
            DataContext = _viewModel;
            _viewModel.DialogWindow = this;

            // Bei Änderung von CurrentItem die Zeile im Grid sichtbar machen
            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PublishAdHocOfferingsDialogViewModel.CurrentItem) && _viewModel.CurrentItem != null)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        // CurrentItem is checked again because it may have been cleared between
                        // queuing this call and running it.
                        if (_viewModel.CurrentItem != null)
                            AdHocOfferingsGrid.ScrollIntoView(_viewModel.CurrentItem);
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            };
            Loaded += async (s, e) =>
            {
                // Yielding first lets pending dispatcher work, such as the first layout and
                // render, run before LoadDataAsync starts.
                await Dispatcher.Yield();
                await _viewModel.LoadDataAsync();
            };
        }
    }
}
