/*
 * Shows the course wish planner modally and reports whether the ViewModel changed any assignments.
 * The ViewModel comes either from the application's service provider or from the caller, possibly
 * preloaded with LoadViewModelAsync. The constructor binds it and marks it busy. The content is
 * created only after the window first renders, and data is loaded at that point unless the
 * ViewModel already has it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using GTP.Extensions;
using GTP.Utils;
using GTP.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.DialogWindows;

/// <summary>
/// Hosts the ViewModel-driven Angebotswunsch content in a modal WPF dialog.
/// </summary>
public partial class OfferingWishPlannerDialog : Window
{
    public OfferingWishPlannerDialogViewModel ViewModel { get; }

    /// <summary>
    /// Creates a dialog instance around a preloaded ViewModel.
    /// </summary>
    /// <param name="viewModel">The preloaded dialog ViewModel.</param>
    /// <param name="owner">Optional explicit owner window.</param>
    /// <returns>The configured dialog instance.</returns>
    public static OfferingWishPlannerDialog Create(
        OfferingWishPlannerDialogViewModel viewModel,
        Window? owner = null)
    {
        return new OfferingWishPlannerDialog(viewModel)
        {
            Owner = owner ?? WindowHelper.GetSafeOwner()
        };
    }

    /// <summary>
    /// Shows the dialog modally and returns whether assignments changed.
    /// </summary>
    /// <returns><see langword="true"/> when the ViewModel reported changes.</returns>
    public bool ShowAndWait()
    {
        ShowDialog();
        // AssignmentsChanged is read only after ShowDialog returns, so it reflects everything done
        // while the dialog was open.
        return ViewModel?.AssignmentsChanged == true;
    }

    /// <summary>
    /// Resolves the ViewModel and shows the modal planner dialog.
    /// </summary>
    /// <param name="owner">Optional owner window.</param>
    /// <returns><see langword="true"/> when the ViewModel reported changes.</returns>
    public static bool ShowPlanner(Window? owner = null)
    {
        // GetRequiredService throws if the ViewModel type is not registered.
        var viewModel = ((App)System.Windows.Application.Current).ServiceProvider
            .GetRequiredService<OfferingWishPlannerDialogViewModel>();

        return Create(viewModel, owner).ShowAndWait();
    }

    public OfferingWishPlannerDialog()
        : this(((App)System.Windows.Application.Current).ServiceProvider
            .GetRequiredService<OfferingWishPlannerDialogViewModel>())
    {
    }

    public OfferingWishPlannerDialog(OfferingWishPlannerDialogViewModel viewModel)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = ViewModel;
        ViewModel.DialogWindow = this;
        // The busy flag is raised before the window is shown, so the busy state stays visible
        // until OnFirstRender clears it or LoadAsync runs.
        ViewModel.IsBusy = true;

        ContentRendered += OnFirstRender;
    }

    private async void OnFirstRender(object? sender, EventArgs e)
    {
        // Unsubscribing first makes this handler run only for the first render. Yielding at Render
        // priority lets the empty window paint before the content is built and data loads.
        ContentRendered -= OnFirstRender;
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
        ContentHost.Content = new OfferingWishPlannerContent();

        if (!ViewModel.HasLoaded)
        {
            // Because this handler is async void, no caller awaits it, so an exception from
            // LoadAsync is raised on the dispatcher.
            await ViewModel.LoadAsync();
        }
        else
        {
            // A preloaded ViewModel needs no load, so only the busy flag set in the constructor is
            // cleared.
            ViewModel.IsBusy = false;
        }
    }

    /// <summary>
    /// Loads data into the ViewModel without showing the dialog.
    /// </summary>
    /// <param name="services">Application service provider used to resolve the ViewModel.</param>
    /// <returns>The preloaded ViewModel.</returns>
    public static async Task<OfferingWishPlannerDialogViewModel> LoadViewModelAsync(IServiceProvider services)
    {
        var viewModel = services.GetRequiredService<OfferingWishPlannerDialogViewModel>();
        await viewModel.LoadAsync();

        return viewModel;
    }
}
