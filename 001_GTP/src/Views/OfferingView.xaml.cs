using System.Windows;
using System.Windows.Controls;
using GTP.Printer;
using GTP.ViewModels;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace GTP.Views;

public partial class OfferingView : UserControl
{
    public OfferingView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        // TEST button only visible in DEBUG
#if !DEBUG
        if (TestGroup != null)
            TestGroup.Visibility = Visibility.Collapsed;
#endif
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is OfferingViewModel oldVm)
        {
            oldVm.PrintRequested -= OnPrintRequested;
        }
        if (e.NewValue is OfferingViewModel newVm)
        {
            newVm.PrintRequested += OnPrintRequested;
        }
    }

    private void OnPrintRequested(object sender, EventArgs e)
    {
        if (DataContext is OfferingViewModel vm)
        {
            var printer = new GridViewPrinter(vm.Configuration, OfferingGridView, vm.LicenceOwner, "Angebote - " + vm.LicenceOwner, null, true);

            var app = Application.Current as App;
            IServiceProvider? sp = app?.ServiceProvider;
            var window = new DialogWindows.PrintPreviewWindow(printer, GTPOrientation.LANDSCAPE, sp);
            window.Show();
        }
    }
}
