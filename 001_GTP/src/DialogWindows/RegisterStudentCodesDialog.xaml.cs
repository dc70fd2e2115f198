/*
 * Resolves the view model from the app's service provider, gives it a reference back to the
 * window, keeps the grid scrolled to its current item, and starts loading once the window has
 * loaded.
 */
using GTP.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog zum Registrieren der Schülercodes für bestehende Online-Buchungen.
/// </summary>
public partial class RegisterStudentCodesDialog : Window
{
  private readonly RegisterStudentCodesDialogViewModel _viewModel;

  public RegisterStudentCodesDialog()
  {
    InitializeComponent();
    this.ApplyThemeTitleBar();

    // Throws if the view model is not registered.
    _viewModel = ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<RegisterStudentCodesDialogViewModel>();
    DataContext = _viewModel;
    _viewModel.DialogWindow = this;

    _viewModel.PropertyChanged += (s, e) =>
    {
      if (e.PropertyName == nameof(RegisterStudentCodesDialogViewModel.CurrentItem) && _viewModel.CurrentItem != null)
      {
        // Queued at Background priority so the grid can update first. CurrentItem is checked again
        // because it may be null by then.
        Dispatcher.InvokeAsync(() =>
        {
          if (_viewModel.CurrentItem != null)
            StudentsGrid.ScrollIntoView(_viewModel.CurrentItem);
        }, DispatcherPriority.Background);
      }
    };

    Loaded += async (s, e) =>
    {
      // Lets pending rendering run before the load starts.
      await Dispatcher.Yield();
      await _viewModel.LoadDataAsync();
    };
  }
}
