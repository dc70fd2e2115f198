/*
 * Shows the push outcome by copying the four counts and the pupil count into read-only properties,
 * choosing the subtitle and then binding the window to itself.
 */
using GTP.Extensions;
using System.Windows;

namespace GTP.DialogWindows;

/// <summary>
/// Ergebnisdialog nach dem Pushen von Angebotseinwahlen.
/// </summary>
public partial class PushSelectionsResultDialog : Window
{
  public int Saved { get; }
  public int Created { get; }
  public int Updated { get; }
  public int Skipped { get; }
  public int SelectedCount { get; }
  public string Subtitle { get; }

  public PushSelectionsResultDialog(int saved, int created, int updated, int skipped, int selectedCount)
  {
    InitializeComponent();
    this.ApplyThemeTitleBar();
    Saved = saved;
    Created = created;
    Updated = updated;
    Skipped = skipped;
    SelectedCount = selectedCount;
    // Only a count of exactly 1 gets the singular wording; 0 or 3, for example, use the plural.
    Subtitle = selectedCount == 1
        ? "Die lokalen Zuweisungen von 1 Kind sind jetzt online"
        : $"Die lokalen Zuweisungen von {selectedCount} Kindern sind jetzt online";
    // Set last, so bindings read the finished values.
    DataContext = this;
  }

  private void CloseButton_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }
}
