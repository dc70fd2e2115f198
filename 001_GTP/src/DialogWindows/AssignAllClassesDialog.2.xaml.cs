/*
 * Links this window to its AssignAllClassesDialogViewModel whenever that becomes the DataContext,
 * and keeps OfferingsGrid scrolled to the view model's CurrentItem.
 */
using System.Windows;
using System.Windows.Threading;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.DialogWindows
{
    
    /// <summary>
    /// Interaktionslogik für AssignAllClassesDialog.xaml
    /// </summary>
    public partial class AssignAllClassesDialog : Window
    {
        public AssignAllClassesDialog()
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            // DataContext Property Changed Event handler
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var newDataContext = e.NewValue;
            if (newDataContext is AssignAllClassesDialogViewModel viewModel)
            {
                // Gives the view model a reference back to this window.
                viewModel.DialogWindow = this;

                // Property Changed for CurrentItem scrolling
                viewModel.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(viewModel.CurrentItem) && viewModel.CurrentItem != null)
                    {
                        // Queued at Background priority, so the grid scrolls only after
                        // higher-priority dispatcher work has run.
                        Dispatcher.InvokeAsync(() =>
                        {
                            OfferingsGrid.ScrollIntoView(viewModel.CurrentItem);
                        }, DispatcherPriority.Background);
                    }
                };
            }
        }
    }
}
