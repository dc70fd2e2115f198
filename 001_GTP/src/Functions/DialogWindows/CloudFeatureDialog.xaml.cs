/*
 * Window whose OK button sets a true DialogResult for the caller and closes; the title bar is
 * themed after the XAML loads.
 */
using GTP.Extensions;
using System.Windows;
using System.Windows.Controls;

namespace GTP.Functions.DialogWindows;
public partial class CloudFeatureDialog : Window
{
    public CloudFeatureDialog()
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
