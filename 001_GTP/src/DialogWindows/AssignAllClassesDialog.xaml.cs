/*
 * Hosts the class-assignment grid and attaches to its view model once that view model arrives
 * through DataContext. It hands the view model a reference to this window. Whenever CurrentItem
 * changes to a non-null value, it scrolls OfferingsGrid to that row.
 */
using GTP.Extensions;
using GTP.ViewModels;
using System.Windows;
using System.Windows.Threading;

namespace GTP.DialogWindows;

/// <summary>
/// Interaction logic for AssignAllClassesDialog.xaml
/// </summary>
public partial class AssignAllClassesDialog : Window
{
    public AssignAllClassesDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        // The view model is set after construction, so the hookup waits for the DataContext
        // change.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is AssignAllClassesDialogViewModel viewModel)
        {
            viewModel.DialogWindow = this;

            viewModel.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(viewModel.CurrentItem) && viewModel.CurrentItem != null)
                {
                    // Background priority lets pending layout finish first, so the grid can find
                    // and scroll to the new current row.
                    Dispatcher.InvokeAsync(() =>
                    {
                        OfferingsGrid.ScrollIntoView(viewModel.CurrentItem);
                    }, DispatcherPriority.Background);
                }
            };
        }
    }
}
