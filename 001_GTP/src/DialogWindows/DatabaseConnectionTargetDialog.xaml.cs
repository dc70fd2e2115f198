/*
 * Lets the user pick the target connection kind when changing a database, offering one tile per
 * enum value, the current kind included. Clicking a tile stores its kind in SelectedKind and
 * closes with a positive result; cancelling leaves SelectedKind null.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using GTP.Config;
using GTP.Extensions;

namespace GTP.DialogWindows;

/// <summary>
/// Auswahl einer neuen Verbindungsart beim Wechsel einer Datenbank.
/// </summary>
public partial class DatabaseConnectionTargetDialog : Window
{
    public ObservableCollection<DatabaseConnectionTargetOption> Options { get; } = new();
    public string CurrentKindSummary { get; }

    /// <summary>
    /// Null unless a tile was clicked; read it only after ShowDialog returned true.
    /// </summary>
    public DatabaseConnectionKind? SelectedKind { get; private set; }

    public DatabaseConnectionTargetDialog(DatabaseConnectionKind currentKind)
    {
        CurrentKindSummary = $"Sie nutzen gerade: {currentKind.GetDisplayName()}";

        foreach (var kind in (DatabaseConnectionKind[])Enum.GetValues(typeof(DatabaseConnectionKind)))
        {
            // The current kind stays selectable, with a description that points to choosing
            // another folder of the same kind.
            Options.Add(new DatabaseConnectionTargetOption
            {
                Kind = kind,
                Title = kind.GetDisplayName(),
                Description = kind == currentKind
                    ? "Anderen Ordner derselben Verbindungsart wählen."
                    : kind.GetShortDescription(),
                Advantages = kind.GetAdvantages(),
                Disadvantages = kind.GetDisadvantages(),
                IconName = kind.GetIconName(),
                IsCurrent = kind == currentKind
            });
        }

        InitializeComponent();
        this.ApplyThemeTitleBar();
        DataContext = this;
    }

    private void TargetTile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement element || element.DataContext is not DatabaseConnectionTargetOption option)
            return;

        // Stored before the dialog result so the caller finds it as soon as ShowDialog returns.
        SelectedKind = option.Kind;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedKind = null;
        DialogResult = false;
        Close();
    }
}

/// <summary>
/// Kachel im Wizard für den Wechsel der Verbindungsart.
/// </summary>
public class DatabaseConnectionTargetOption
{
    /// <summary>
    /// Plain data without change notification, since the tiles are built once in the constructor
    /// and never change.
    /// </summary>
    public DatabaseConnectionKind Kind { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Advantages { get; set; }
    public string Disadvantages { get; set; }
    public string IconName { get; set; }
    public bool IsCurrent { get; set; }
}
