/*
 * Code-behind for the online templates screen, which loads its XAML and then takes its view model
 * from the application's dependency-injection container.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using GTP.ViewModels;

namespace GTP.Views;

public partial class OnlineTemplatesView : UserControl
{
    public OnlineTemplatesView()
    {
        InitializeComponent();
        if (Application.Current is App app)
        {
            DataContext = app.ServiceProvider.GetRequiredService<OnlineTemplatesViewModel>();
        }
    }
}
