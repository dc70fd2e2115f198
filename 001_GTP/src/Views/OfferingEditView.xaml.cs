/*
 * Code-behind for an offering edit dialog that reacts to its view model's events: a close request
 * copies the model's dialog result and closes the window, while a continue request refocuses the
 * acronym box for the next entry.
 */
using System.Windows;
using System.Windows.Controls;
using GTP.Entities;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.Views;

public partial class OfferingEditView : Window
{
    public OfferingEditView()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // Handlers move with the DataContext, so a replaced view model stops closing or refocusing
        // this window.
        DataContextChanged += OnDataContextChanged;
        Loaded += (s, e) => AcronymTextBox?.Focus();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is OfferingEditViewModel oldVm)
        {
            oldVm.CloseRequested -= OnCloseRequested;
            oldVm.ContinueWithNextRequested -= OnContinueWithNextRequested;
        }

        if (e.NewValue is OfferingEditViewModel newVm)
        {
            newVm.CloseRequested += OnCloseRequested;
            newVm.ContinueWithNextRequested += OnContinueWithNextRequested;
        }
    }

    private void OnCloseRequested(object sender, EventArgs e)
    {
        if (DataContext is OfferingEditViewModel vm)
        {
            // Without a matching view model, the window closes without setting a result.
            DialogResult = vm.DialogResult;
        }

        Close();
    }

    private void OnContinueWithNextRequested(object sender, Offering e)
    {
        // Focus and select the text in the acronym field for continued input
        AcronymTextBox.Focus();
        // Selecting all lets the next typed acronym replace the previous one.
        AcronymTextBox.SelectAll();
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.SelectAll();
        }
    }
}
