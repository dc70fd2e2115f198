/*
 * Asks the user to confirm switching to the given theme mode. The caller reads DialogResult
 * afterwards: Confirm_Click sets it to true and Cancel_Click sets it to false.
 */
using System.Windows;
using GTP.Config;
using ThemeMode = GTP.Config.ThemeMode;
using GTP.Extensions;

namespace GTP.DialogWindows;

/// <summary>
/// Bestätigungsdialog für den Theme-Wechsel mit Theme-aware Title Bar.
/// </summary>
public partial class ThemeModeChangeDialog : Window
{
    public ThemeMode NewMode { get; }

    /// <summary>
    /// This is the German adjective used in the XAML text. Dark gives "dunklen" and every other
    /// mode gives "hellen".
    /// </summary>
    public string NewModeName => NewMode == GTP.Config.ThemeMode.Dark ? "dunklen" : "hellen";

    public ThemeModeChangeDialog(ThemeMode newMode)
    {
        NewMode = newMode;
        InitializeComponent();
        // Binding against the window itself exposes NewMode and NewModeName to the XAML.
        DataContext = this;
        this.ApplyThemeTitleBar();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
