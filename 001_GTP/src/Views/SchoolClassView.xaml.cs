/*
 * Shows the school-class grid and turns print requests into a landscape print preview of that
 * grid. Printing starts in one of two ways: from the view model's PrintRequested event, which is
 * rewired on each DataContext change, or from the print button's click handler. Both paths build a
 * GridViewPrinter from the view model's Configuration and LicenceOwner and open a non-modal
 * PrintPreviewWindow. They differ only in the subtitle text.
 */
using System.Windows;
using System.Windows.Controls;
using GTP.DialogWindows;
using GTP.Printer;
using GTP.ViewModels;
using Telerik.Windows.Controls;

namespace GTP.Views;

/// <summary>
/// Interaction logic for SchoolClassView.xaml
/// </summary>
public partial class SchoolClassView : UserControl
{
    public SchoolClassView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        // TestGroup is a named element created by InitializeComponent; the null check guards the
        // step that collapses it.
        if (TestGroup != null)
        {
            TestGroup.Visibility = Visibility.Collapsed;
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is SchoolClassViewModel oldVm)
        {
            oldVm.PrintRequested -= OnPrintRequested;
        }

        if (e.NewValue is SchoolClassViewModel newVm)
        {
            newVm.PrintRequested += OnPrintRequested;
        }
    }

    private void OnPrintRequested(object sender, EventArgs e)
    {
        if (DataContext is SchoolClassViewModel vm)
        {
            string subTitle = $"Klassen - {vm.LicenceOwner}";

            GridViewPrinter gridPrint = new(
                vm.Configuration,
                ClassGridView,
                vm.LicenceOwner,
                subTitle,
                null,
                true
            );

            // The service provider comes from the running application when it is an App, and is
            // null otherwise; it is passed to the preview window either way.
            IServiceProvider? services = (System.Windows.Application.Current as App)?.ServiceProvider;

            PrintPreviewWindow printPreview = new(
                gridPrint,
                GTPOrientation.LANDSCAPE,
                services
            );

            printPreview.Show();
        }
    }

    private void SchoolClassGridPrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SchoolClassViewModel vm)
        {
            string subTitle = $"Schulklassen - {vm.LicenceOwner}";

            GridViewPrinter gridPrint = new(
                vm.Configuration,
                ClassGridView,
                vm.LicenceOwner,
                subTitle,
                null,
                true
            );

            IServiceProvider? services = (System.Windows.Application.Current as App)?.ServiceProvider;

            PrintPreviewWindow printPreview = new(
                gridPrint,
                GTPOrientation.LANDSCAPE,
                services
            );

            printPreview.Show();
        }
    }
}
