/*
 * Ties the teacher grid to its view model and its ribbon. A print request from the view model and
 * a click on the print button both build the same landscape preview of the grid, titled with the
 * licence owner. Each preview opens without blocking the owning window. DataContext changes keep
 * the view handling only the current view model's request.
 */
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;
using GTP.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace GTP.Views;

/// <summary>
/// Interaktionslogik für TeacherView.xaml
/// </summary>
public partial class TeacherView : UserControl
{
    public TeacherView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // The null check covers markup without the test group. Hidden, unlike Collapsed, keeps the
        // group's layout space in the ribbon.
        if(TestGroup is not null)
        {
            TestGroup.Visibility = Visibility.Hidden;
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is TeacherViewModel oldViewModel)
        {
            oldViewModel.PrintRequested -= OnPrintRequested;
        }

        if (e.NewValue is TeacherViewModel newViewModel)
        {
            newViewModel.PrintRequested += OnPrintRequested;
        }
    }

    private void OnPrintRequested(object? sender, EventArgs e)
    {
        if (DataContext is not TeacherViewModel viewModel)
        {
            return;
        }

        var printer = new Printer.GridViewPrinter(
            viewModel.Configuration,
            TeacherGridView,
            viewModel.LicenceOwner,
            $"Lehrkräfte - {viewModel.LicenceOwner}",
            null,
            true);

        var serviceProvider = (Application.Current as App)?.ServiceProvider;
        // Setting Owner keeps the preview above the main window and closes it along with that
        // window. Show returns at once, so several previews can be open together.
        var printPreview = new DialogWindows.PrintPreviewWindow(printer, Printer.GTPOrientation.LANDSCAPE, serviceProvider)
        {
            Owner = Window.GetWindow(this)
        };
        printPreview.Show();
    }

    /// <summary>
    /// Builds the preview straight from the click, without the view model's print request, and does
    /// nothing when no TeacherViewModel is set.
    /// </summary>
    private void TeacherGridPrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not TeacherViewModel viewModel)
        {
            return;
        }

        var printer = new Printer.GridViewPrinter(
            viewModel.Configuration,
            TeacherGridView,
            viewModel.LicenceOwner,
            $"Lehrkräfte - {viewModel.LicenceOwner}",
            null,
            true);

        var serviceProvider = (Application.Current as App)?.ServiceProvider;
        var printPreview = new DialogWindows.PrintPreviewWindow(printer, Printer.GTPOrientation.LANDSCAPE, serviceProvider)
        {
            Owner = Window.GetWindow(this)
        };
        printPreview.Show();
    }
}
