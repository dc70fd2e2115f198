using System;
using System.Windows;
using System.Windows.Navigation;
using GTP.Extensions;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog zur Anzeige, dass keine Updates verfügbar sind
/// </summary>
public partial class NoUpdateAvailableDialog : Window
{
    /// <summary>
    /// Use ShowNoUpdateDialog to get the version text filled in; the bare constructor leaves
    /// CurrentVersionText empty.
    /// </summary>
    public NoUpdateAvailableDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
    }
    
    /// <summary>
    /// Zeigt den Dialog mit der aktuellen Version
    /// </summary>
    public static void ShowNoUpdateDialog(Window owner, string currentVersion)
    {
        // The nested initializer sets Text on the existing CurrentVersionText block created by
        // InitializeComponent; it does not replace the control.
        var dialog = new NoUpdateAvailableDialog
        {
            Owner = owner,
            CurrentVersionText =
            {
                Text = $"Sie nutzen aktuell Version {currentVersion} des Ganztagsplaners.\n\n" +
                       "Ihre Software ist auf dem neuesten Stand und enthält alle verfügbaren Features " +
                       "und Funktionen. Es ist derzeit kein Update erforderlich."
            }
        };
        
        dialog.ShowDialog();
    }
    
    /// <summary>
    /// Zeigt den Dialog mit automatisch ermittelter Version
    /// </summary>
    public static void ShowNoUpdateDialog(Window owner)
    {
        string version;
        try
        {
            if (Config.ServiceLocator.ConfigurationService?.Configuration?.AppVersion != null)
            {
                version = Config.ServiceLocator.ConfigurationService.Configuration.AppVersion;
            }
            else
            {
                // Fallback auf Assembly-Version
                version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            }
        }
        catch
        {
            // Fallback wenn gar nichts funktioniert
            version = "1.0.0.0";
        }
        
        ShowNoUpdateDialog(owner, version);
    }
    
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
    
    /// <summary>
    /// UseShellExecute is needed on .NET to open a URL in the default browser; failures are
    /// swallowed so the dialog stays usable.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // Öffne URL im Standard-Browser
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }
        catch (Exception)
        {
            // Fehler beim Öffnen der URL ignorieren
        }
    }
}
