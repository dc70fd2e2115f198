/*
 * Hosts the student edit dialog and lets its view model control closing and refocusing. View model
 * events are moved from the old StudentEditViewModel to the new one on each DataContext change.
 * CloseRequested hands the view model's DialogResult to the window before closing.
 * ContinueWithNextRequested puts the cursor back in the first-name box with its text selected.
 */
using System.Windows;
using System.Windows.Controls;
using GTP.Entities;
using GTP.Extensions;
using GTP.ViewModels;

namespace GTP.Views;

/// <summary>
/// Interaction logic for StudentEditView.xaml
/// </summary>
public partial class StudentEditView : Window
{
    public StudentEditView()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        DataContextChanged += OnDataContextChanged;
        // On load, focus goes to the first-name box before InitializeComboBoxSelections runs.
        Loaded += (s, e) =>
        {
            FirstNameTextBox.Focus();
            InitializeComboBoxSelections();
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is StudentEditViewModel oldVm)
        {
            oldVm.CloseRequested -= OnCloseRequested;
            oldVm.ContinueWithNextRequested -= OnContinueWithNextRequested;
        }

        if (e.NewValue is StudentEditViewModel newVm)
        {
            newVm.CloseRequested += OnCloseRequested;
            newVm.ContinueWithNextRequested += OnContinueWithNextRequested;
        }
    }

    private void OnCloseRequested(object sender, EventArgs e)
    {
        if (DataContext is StudentEditViewModel vm)
        {
            DialogResult = vm.DialogResult;
        }
        Close();
    }

    private void OnContinueWithNextRequested(object sender, Student e)
    {
        FirstNameTextBox.Focus();
        FirstNameTextBox.SelectAll();
    }

    /// <summary>
    /// Selecting the whole text whenever a text box gains focus lets typing replace the field's
    /// contents; a sender that is not a TextBox is ignored.
    /// </summary>
    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }

    private void InitializeComboBoxSelections()
    {
    }
}
