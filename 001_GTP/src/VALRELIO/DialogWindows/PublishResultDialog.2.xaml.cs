using System.Windows;
using VALRELIO.Extensions;

namespace VALRELIO.DialogWindows;

/// <summary>
/// Dialog with a single close button, shown after a publish run.
///
/// Shows the counts of added, updated, deleted and unchanged entries
/// and the codes-map size.
/// </summary>
public partial class PublishResultDialog : Window
{
    /// <summary>
    /// Plain auto-properties with no change notification: the bindings read them once, so they must
    /// be set before DataContext is assigned.
    /// </summary>
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
    public int Unchanged { get; set; }
    public int CodesCount { get; set; }

    public PublishResultDialog(int added, int updated, int deleted, int unchanged, int codesCount)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        Added = added;
        Updated = updated;
        Deleted = deleted;
        Unchanged = unchanged;
        CodesCount = codesCount;
        // Assigned last, after every count is set, so the OneWay bindings pick up the final
        // values.
        DataContext = this;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
