/*
 * Shows the daily-selection directory with today's offerings and their booked places against
 * capacity. The view model comes from the app's service provider and receives this window as
 * DialogWindow. Data loads once the window has loaded, and clicking an offering runs the view
 * model's OpenParticipantsCommand with that offering.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FontAwesome6;
using Microsoft.Extensions.DependencyInjection;
using GTP.Extensions;
using GTP.Services;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog für Tageswahl-Verzeichnis - zeigt heute aktive Angebote und belegte Plätze/Kapazität
/// </summary>
public partial class ViewDailySelectionsDialog : Window
{
    private ViewDailySelectionsDialogViewModel _viewModel = null!;

    public ViewDailySelectionsDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // ViewModel aus ServiceProvider holen (mit allen Dependencies)
        _viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<ViewDailySelectionsDialogViewModel>();
        DataContext = _viewModel;

        // WICHTIG: Dialog-Referenz setzen, damit ViewModel den Ladeindikator steuern kann
        _viewModel.DialogWindow = this;

        // Daten laden, nachdem das Fenster vollständig initialisiert ist.
        Loaded += async (_, _) =>
        {
            // Yielding lets the dispatcher render the window before loading starts.
            await Dispatcher.Yield();
            await _viewModel.LoadDataAsync();
        };
    }

    private async void OfferingItem_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext is the offering item from the list template; any other
        // element is ignored.
        if (sender is FrameworkElement element && element.DataContext is DailySelectionOfferingItem offering)
        {
            await _viewModel.OpenParticipantsCommand.ExecuteAsync(offering);
        }
    }

}
