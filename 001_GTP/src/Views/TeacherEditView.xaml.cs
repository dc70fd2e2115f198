/*
 * Drives the teacher edit dialog from its view model's events. A close request copies the view
 * model's result into DialogResult and closes the window. A continue request puts focus back on
 * the name field with its text selected, so the next record can be typed over it. The name field
 * also gets focus on load, and every text box selects its contents when focused.
 */
using GTP.Entities;
using GTP.Extensions;
using GTP.Services;
using GTP.ViewModels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.ColorPicker;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GTP.Printer;

namespace GTP.Views;

public partial class TeacherEditView : Window
{
    public TeacherEditView()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        DataContextChanged += OnDataContextChanged;
        Loaded += (s, e) => NameTextBox.Focus();
    }

    /// <summary>
    /// Handlers move from the old view model to the new one, so only the current view model can
    /// close or refocus this window.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Event-Handler vom alten ViewModel entfernen
        if (e.OldValue is TeacherEditViewModel oldViewModel)
        {
            oldViewModel.CloseRequested -= OnCloseRequested;
            oldViewModel.ContinueWithNextRequested -= OnContinueWithNextRequested;
        }

        // Event-Handler zum neuen ViewModel hinzufügen
        if (e.NewValue is TeacherEditViewModel newViewModel)
        {
            newViewModel.CloseRequested += OnCloseRequested;
            newViewModel.ContinueWithNextRequested += OnContinueWithNextRequested;
        }
    }

    private void OnCloseRequested(object sender, EventArgs e)
    {
        if (DataContext is TeacherEditViewModel vm)
        {
            // WPF allows setting DialogResult only on a window opened with ShowDialog; otherwise
            // it throws InvalidOperationException.
            DialogResult = vm.DialogResult;
        }

        Close();
    }

    private void OnContinueWithNextRequested(object sender, Teacher e)
    {
        // Focus back to first field for new entry
        NameTextBox.Focus();
        NameTextBox.SelectAll();
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }

    private void ColorButton_ColorChanged(object? sender, RoutedPropertyChangedEventArgs<string> e)
    {
    }
}
