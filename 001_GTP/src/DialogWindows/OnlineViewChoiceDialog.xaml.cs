/*
 * Asks whether the online view should open as the parent or the child view, and names the pupil in
 * the heading when a name is given. Each button sets SelectedChoice and DialogResult before
 * closing, so a ShowDialog caller gets either true with a choice or false with null.
 */
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows;

public partial class OnlineViewChoiceDialog : Window
{
    public OnlineViewChoice? SelectedChoice { get; private set; }

    public OnlineViewChoiceDialog(string? studentDisplayName = null)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // A null, empty or whitespace name falls back to the generic heading.
        if (!string.IsNullOrWhiteSpace(studentDisplayName))
        {
            StudentNameText.Text = $"Online-Ansicht für {studentDisplayName} im Browser öffnen";
        }
        else
        {
            StudentNameText.Text = "Online-Ansicht im Browser öffnen";
        }
    }

    private void ParentViewButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedChoice = OnlineViewChoice.ParentView;
        DialogResult = true;
        Close();
    }

    private void ChildViewButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedChoice = OnlineViewChoice.ChildView;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedChoice = null;
        DialogResult = false;
        Close();
    }
}
