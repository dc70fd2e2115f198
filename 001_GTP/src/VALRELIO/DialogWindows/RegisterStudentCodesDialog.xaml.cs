using System.Windows;
using System.Windows.Controls;
using VALRELIO.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Windows.Controls;

namespace VALRELIO.DialogWindows;

/// <summary>
/// View-only dialog for previewing the student slot codes about to be
/// registered to the portal registry. Loads its data through the view
/// model and keeps the current row scrolled into view.
/// </summary>
public partial class RegisterStudentCodesDialog : Window
{
    private readonly RegisterStudentCodesDialogViewModel _viewModel;

    public RegisterStudentCodesDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        _viewModel = ((App)Application.Current).ServiceProvider
            .GetRequiredService<RegisterStudentCodesDialogViewModel>();

        DataContext = _viewModel;
        _viewModel.DialogWindow = this;

        _viewModel.PropertyChanged += (s, e) =>
        {
            // Only a non-null current row is scrolled to; a cleared selection leaves the scroll
            // position unchanged.
            if (e.PropertyName == nameof(RegisterStudentCodesDialogViewModel.CurrentItem) &&
                _viewModel.CurrentItem != null)
            {
                // Background priority waits until the grid has generated and laid out its rows;
                // CurrentItem is checked again since it may be null by then.
                Dispatcher.InvokeAsync(() =>
                {
                    if (_viewModel.CurrentItem != null)
                        StudentsGrid.ScrollIntoView(_viewModel.CurrentItem);
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        };

        Loaded += async (s, e) =>
        {
            // Yield lets the window paint first, so the dialog appears before the data load
            // begins.
            await System.Windows.Threading.Dispatcher.Yield();
            await _viewModel.LoadDataAsync();
        };
    }
}
