/*
 * Takes the view model from the app's service provider, makes it the DataContext and gives it a
 * reference to this window. Data loads after the window has loaded.
 */
using GTP.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Threading;

namespace GTP.DialogWindows;
/// <summary>
/// Interaction logic for ViewOnlineOfferingsDialog.xaml
/// </summary>
public partial class ViewOnlineOfferingsDialog : Window
{
    public ViewOnlineOfferingsDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        var viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<ViewOnlineOfferingsDialogViewModel>();
        DataContext = viewModel;
        viewModel.DialogWindow = this;

        Loaded += async (s, e) =>
        {
            // Yielding first lets pending dispatcher work such as rendering run before loading
            // starts.
            await Dispatcher.Yield();
            await viewModel.LoadDataAsync();
        };
    }
}
