/*
 * Shows a status text in a window owned by, and centered over, the given window, with no fallback
 * if setting Owner fails.
 */
using VALRELIO.Extensions;
using System.Windows;

namespace VALRELIO;

public partial class ProgressWindow : Window
{
    public ProgressWindow(Window mainWindow, string text)
    {
        InitializeComponent();
        WindowExtensions.ApplyThemeTitleBar(this);
        Text.Text = text;
        Owner = mainWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }
}
