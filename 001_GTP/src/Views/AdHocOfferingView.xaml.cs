/*
 * Ties the day-offerings grid to its view model. A print request from the view model builds a
 * landscape preview of the grid, titled with the licence owner; the preview opens without blocking
 * the main window. DataContext changes keep the view handling only the current view model's request.
 */
using System.Windows;
using System.Windows.Controls;
using GTP.DialogWindows;
using GTP.Printer;
using GTP.ViewModels;

namespace GTP.Views;

public partial class AdHocOfferingView : UserControl
{
    public AdHocOfferingView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is AdHocOfferingViewModel oldVm)
        {
            oldVm.PrintRequested -= OnPrintRequested;
        }

        if (e.NewValue is AdHocOfferingViewModel newVm)
        {
            newVm.PrintRequested += OnPrintRequested;
        }
    }

    private void OnPrintRequested(object? sender, EventArgs e)
    {
        if (DataContext is not AdHocOfferingViewModel vm)
        {
            return;
        }

        var printer = new GridViewPrinter(vm.Configuration, AdHocOfferingGridView, vm.LicenceOwner, $"Tagesangebote - {vm.LicenceOwner}", null, true);
        var printPreview = new PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, (Application.Current as App)?.ServiceProvider)
        {
            Owner = Window.GetWindow(this)
        };
        printPreview.Show();
    }
}
