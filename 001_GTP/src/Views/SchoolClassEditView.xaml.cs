/*
 * Hosts the school-class edit dialog and lets its view model drive closing and refocusing through
 * events. Each DataContext change moves the handlers from the old SchoolClassEditViewModel to the
 * new one. On load, the name box gets focus. CloseRequested copies the view model's DialogResult
 * to the window before closing it. ContinueWithNextRequested puts focus back in the name box with
 * its text selected, ready for the next entry.
 */
using System.Windows;
using System.Windows.Controls;
using GTP.Entities;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.Views;

/// <summary>
/// Interaction logic for SchoolClassEditView.xaml
/// </summary>
public partial class SchoolClassEditView : Window
{
    public SchoolClassEditView()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        DataContextChanged += OnDataContextChanged;
        Loaded += (s, e) =>
        {
            NameTextBox?.Focus();
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing from the old view model stops it from closing or refocusing this window
        // once the DataContext has been replaced.
        if (e.OldValue is SchoolClassEditViewModel oldVm)
        {
            oldVm.CloseRequested -= OnCloseRequested;
            oldVm.ContinueWithNextRequested -= OnContinueWithNextRequested;
        }

        if (e.NewValue is SchoolClassEditViewModel newVm)
        {
            newVm.CloseRequested += OnCloseRequested;
            newVm.ContinueWithNextRequested += OnContinueWithNextRequested;
        }
    }

    private void OnCloseRequested(object sender, EventArgs e)
    {
        if (DataContext is SchoolClassEditViewModel vm)
        {
            DialogResult = vm.DialogResult;
        }
        Close();
    }

    private void OnContinueWithNextRequested(object sender, SchoolClass e)
    {
        NameTextBox.Focus();
        NameTextBox.SelectAll();
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }
}
