using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GTP.ViewModels;
using GTP.Extensions;
using GTP.Utils;

namespace GTP.DialogWindows;

public partial class PlaniSetupDialog : Window
{
    public PlaniSetupViewModel ViewModel { get; private set; }
    
    public PlaniSetupDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        Loaded += OnLoaded;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// The view model is created on Loaded, not in the constructor, so DataContext and bindings are
    /// empty until then; a failure closes the dialog.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Get current app instance
            var app = Application.Current;

            // Get service provider from current app
            IServiceProvider serviceProvider = ((App)app).ServiceProvider;

            // Create ViewModel via DI
            ViewModel = serviceProvider.GetRequiredService<PlaniSetupViewModel>();
            
            // Subscribe to close request
            ViewModel.RequestClose += OnRequestClose;
            
            // Set DataContext
            DataContext = ViewModel;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Fehler beim Laden des Setup-Dialogs: {ex.Message}", 
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    /// <summary>
    /// Setting DialogResult throws if the window was not shown modally; the catch then tries a
    /// plain Close.
    /// </summary>
    private void OnRequestClose(object sender, bool installationCompleted)
    {
        // Dialog-Ergebnis setzen und schließen
        try
        {
            DialogResult = installationCompleted;
            Close();
        }
        catch (Exception)
        {
            // Forciere Close falls DialogResult fehlschlägt
            try
            {
                Close();
            }
            catch
            {
                // Keine Aktion möglich - Dialog bleibt offen
            }
        }
    }
    
    /// <summary>
    /// Unsubscribes so the view model, which may outlive this window in DI, does not keep a
    /// reference to it.
    /// </summary>
    private void OnWindowClosed(object sender, EventArgs e)
    {
        // Event-Handler aufräumen
        if (ViewModel != null)
        {
            ViewModel.RequestClose -= OnRequestClose;
        }
    }
    
    // Helper method to show the dialog
    public static bool? ShowSetupDialog(Window owner = null)
    {
        try
        {
            // Create dialog on UI thread
            var dialog = new PlaniSetupDialog();
            
            // Set owner more safely
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            else
            {
                // Verwende WindowHelper für einen sicheren Owner
                dialog.Owner = WindowHelper.GetSafeOwner();
            }
            
            // Show dialog and return result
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
