/*
 * Runs the first-time setup in a dialog whose view model is resolved from the service provider
 * only after the window has loaded. The view model ends the dialog by raising RequestClose with a
 * flag for completed installation, and that flag becomes the DialogResult. The handler is removed
 * when the window closes. ShowSetupDialog creates the dialog, picks an owner and shows it modally,
 * and it turns any failure into an error message and false.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GTP.Extensions;
using GTP.Utils;
using GTP.ViewModels;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog window for PlaniSetup (first-time setup) operations
/// </summary>
public partial class PlaniSetupDialog : Window
{
    /// <summary>
    /// Stays null until OnLoaded succeeds, so it is still null after a failed load.
    /// </summary>
    public PlaniSetupViewModel? ViewModel { get; private set; }

    public PlaniSetupDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        Loaded += OnLoaded;
        Closed += OnWindowClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var serviceProvider = ((App)Application.Current).ServiceProvider;
            // If resolution fails, control goes to the catch, which shows the message and closes
            // the dialog before anything is bound.
            ViewModel = serviceProvider.GetRequiredService<PlaniSetupViewModel>();
            ViewModel.RequestClose += OnRequestClose;
            DataContext = ViewModel;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Fehler beim Laden des Setup-Dialogs: {ex.Message}", 
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void OnRequestClose(object? sender, bool installationCompleted)
    {
        try
        {
            // Set DialogResult based on installation status
            // true = installation completed (may need restart), false = cancelled
            DialogResult = installationCompleted;
            Close();
        }
        catch (Exception)
        {
            // Fallback: just close the window
            try
            {
                // Setting DialogResult throws when the window was not opened with ShowDialog, and
                // this path then closes the window without a result.
                Close();
            }
            catch { }
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Clean up ViewModel event handlers
        if (ViewModel != null)
        {
            ViewModel.RequestClose -= OnRequestClose;
        }
    }

    /// <summary>
    /// Shows the PlaniSetup Dialog
    /// </summary>
    /// <param name="owner">The parent window (optional)</param>
    /// <returns>Dialog result</returns>
    public static bool? ShowSetupDialog(Window? owner = null)
    {
        try
        {
            var dialog = new PlaniSetupDialog();
            
            // Use the given owner, otherwise fall back to a safe owner window
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            else
            {
                dialog.Owner = WindowHelper.GetSafeOwner();
            }

            // Blocks until the window closes, and a completed installation returns true.
            return dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Fehler beim Anzeigen des Setup-Dialogs: {ex.Message}", 
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}
