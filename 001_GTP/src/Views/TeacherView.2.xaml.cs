/*
 * Code-behind for the teachers view that hides the test-load group and opens a landscape print
 * preview of the teacher grid. A preview can come from the view model's PrintRequested event or
 * straight from the grid's print button. On each DataContext change, only the current
 * TeacherViewModel stays subscribed.
 */
using GTP.Printer;
using GTP.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace GTP.Views
{
    /// <summary>
    /// Ansicht für die Lehrkräfte-Verwaltung.
    /// </summary>
    public partial class TeacherView : UserControl
    {
        public TeacherView()
        {
            InitializeComponent();

            // Registered before any DataContext arrives, so the first assignment also subscribes
            // to PrintRequested.
            DataContextChanged += OnDataContextChanged;

            // Gruppe "Testladung" ausblenden:
            if (TestGroup is not null)
                TestGroup.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Wird aufgerufen wenn das DataContext-Objekt wechselt.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is TeacherViewModel oldVM)
            {
                // Unsubscribing keeps a replaced view model from still opening previews in this
                // view.
                oldVM.PrintRequested -= OnPrintRequested;
            }

            if (e.NewValue is TeacherViewModel newVM)
            {
                newVM.PrintRequested += OnPrintRequested;
            }
        }

        /// <summary>
        /// Behandelt die PrintRequested Anfrage.
        /// </summary>
        private void OnPrintRequested(object? sender, EventArgs e)
        {
            if (DataContext is TeacherViewModel vm)
            {
                // The printer is given TeacherGridView itself, so it prints the grid as currently
                // shown, titled "Lehrkräfte - " plus the licence owner.
                var gridViewPrinter = new GridViewPrinter(vm.Configuration, TeacherGridView, vm.LicenceOwner, "Lehrkräfte - " + vm.LicenceOwner, null, true);
                // If the current application is not an App, this is null and the preview receives
                // a null service provider.
                var app = Application.Current as App;
                // Owning the preview by the hosting window keeps it above that window.
                var printPreviewWindow = new GTP.DialogWindows.PrintPreviewWindow(gridViewPrinter, GTPOrientation.LANDSCAPE, app?.ServiceProvider)
                {
                    Owner = Window.GetWindow(this)
                };
                // Show rather than ShowDialog leaves the preview non-modal.
                printPreviewWindow.Show();
            }
        }

        private void TeacherGridPrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is TeacherViewModel vm)
            {
                // The button builds the same preview directly, without going through the view
                // model.
                var gridViewPrinter = new GridViewPrinter(vm.Configuration, TeacherGridView, vm.LicenceOwner, "Lehrkräfte - " + vm.LicenceOwner, null, true);
                var app = Application.Current as App;
                var printPreviewWindow = new GTP.DialogWindows.PrintPreviewWindow(gridViewPrinter, GTPOrientation.LANDSCAPE, app?.ServiceProvider)
                {
                    Owner = Window.GetWindow(this)
                };
                printPreviewWindow.Show();
            }
        }
    }
}
