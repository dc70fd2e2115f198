/*
 * Hosts the import of pupils' online course selections. Its view model comes from the
 * application's service provider, is bound as DataContext and gets a reference back to the window.
 * Loading starts once the window has appeared, and each change of the current item scrolls the
 * grid to that item. Closing is refused while an import is running, and after an import that
 * brought in at least one child it returns true, so the caller reloads the children.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Windows.Controls;
using GTP.Extensions;

namespace GTP.DialogWindows;

public partial class OnlineImportDialog : Window
{
    public OnlineImportDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        var viewModel = ((App)Application.Current).ServiceProvider.GetRequiredService<OnlineImportDialogViewModel>();
        
        DataContext = viewModel;
        viewModel.DialogWindow = this;

        Closing += OnDialogClosing;

        // Subscribe to CurrentItem property changes to scroll to current item
        viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(viewModel.CurrentItem) && viewModel.CurrentItem != null)
            {
                // Scroll to current item in grid when it changes
                Dispatcher.InvokeAsync(() =>
                {
                    // Checked again because the current item may have become null before this
                    // queued background callback runs.
                    if (viewModel.CurrentItem != null)
                    {
                        ImportItemsGrid.ScrollIntoView(viewModel.CurrentItem);
                    }
                }, DispatcherPriority.Background);
            }
        };
        
        Loaded += async (s, e) =>
        {
            // Yielding lets pending dispatcher work, such as rendering the window, run before
            // loading starts.
            await Dispatcher.Yield();
            await viewModel.LoadSelectionsAsync();
        };
    }

    private void OnDialogClosing(object? sender, CancelEventArgs e)
    {
        // Prevent closing during the import process.
        if (DataContext is OnlineImportDialogViewModel vm && vm.IsImporting)
        {
            e.Cancel = true;
        }
        else if (DataContext is OnlineImportDialogViewModel { ImportSucceeded: true })
        {
            DialogResult = true;
        }
    }
}
