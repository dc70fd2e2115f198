/*
 * Ties the student grid to its view model: DataContext changes keep one subscription to its print
 * request, which opens a landscape preview of the grid. A committed row edit saves the student and
 * resets the undo marker of the edited column only when the save reports success.
 */
using GTP.Constants;
using GTP.Entities;
using GTP.Extensions;
using GTP.Messages;
using GTP.Services;
using GTP.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using static GTP.Constants.Constants;

namespace GTP.Views;

/// <summary>
/// Interaktionslogik für StudentView.xaml
/// </summary>
public partial class StudentView : UserControl
{
    public StudentView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Moving the handler from the old view model to the new one stops a replaced view model from
    /// printing here and avoids subscribing twice.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is StudentViewModel oldViewModel)
        {
            oldViewModel.PrintRequested -= OnPrintRequested;
        }

        if (e.NewValue is StudentViewModel newViewModel)
        {
            newViewModel.PrintRequested += OnPrintRequested;
        }
    }

    private void OnPrintRequested(object? sender, EventArgs e)
    {
        if (DataContext is not StudentViewModel viewModel)
        {
            return;
        }

        var printer = new Printer.GridViewPrinter(
            viewModel.Configuration,
            StudentGridView,
            viewModel.LicenceOwner,
            $"Schülerbogen - {viewModel.LicenceOwner}",
            null);

        var serviceProvider = (Application.Current as App)?.ServiceProvider;
        var printPreview = new DialogWindows.PrintPreviewWindow(printer, Printer.GTPOrientation.LANDSCAPE, serviceProvider)
        {
            Owner = Window.GetWindow(this)
        };
        printPreview.Show();
    }

    private async void StudentGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
    {
        if (e.EditAction == GridViewEditAction.Commit && e.Row is RadRowItem row && row.Item is Student student)
        {
            // The header is read before the await, so it names the cell that was current at commit
            // time, not the cell that is current when the save returns.
            var column = StudentGridView.CurrentCell?.Column;
            var columnHeader = column?.Header?.ToString();

            if (await ViewModel.SafeSaveStudentAsync(student))
            {
                ResetShowUndoXForColumn(student, columnHeader);
            }
        }
    }
}
