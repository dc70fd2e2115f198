/*
 * Shows today's active online offerings with booked places against capacity. The view model comes
 * from the service provider and receives this window as DialogWindow. LoadDataAsync starts after
 * Loaded, once a yield has let the window render. Only the DataContext and the Loaded closure keep
 * a reference to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FontAwesome6;
using Microsoft.Extensions.DependencyInjection;
using GTP.Extensions;
using GTP.Services;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog für Online-Angebote - zeigt heute aktive Angebote und belegte Plätze/Kapazität
/// </summary>
public partial class ViewOnlineOfferingsDialog : Window
{
    public ViewOnlineOfferingsDialog()
    {
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            // ViewModel aus ServiceProvider holen (mit allen Dependencies)
            var viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<ViewOnlineOfferingsDialogViewModel>();
            DataContext = viewModel;

            // WICHTIG: Dialog-Referenz setzen, damit ViewModel den Ladeindikator steuern kann
            viewModel.DialogWindow = this;

            // Daten laden, nachdem das Fenster vollständig initialisiert ist
            Loaded += async (_, _) =>
            {
                await Dispatcher.Yield();
                await viewModel.LoadDataAsync();
            };
        }
    }
}
