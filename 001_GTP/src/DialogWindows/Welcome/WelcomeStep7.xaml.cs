/*
 * Lets the user choose between an empty installation and loading the Musterschule sample school,
 * and records the choice in ShouldImportMusterschule. The Loaded handler and both click handlers
 * all go through SelectOption, which resets both option boxes to the plain style before it gives
 * the chosen one the selected style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GTP.DialogWindows.Welcome
{
  /// <summary>
  /// Interaction logic for WelcomeStep7.xaml
  /// </summary>
  public partial class WelcomeStep7 : UserControl
  {
    /// <summary>
    /// Stays true unless the empty option is clicked, because the Loaded handler selects
    /// Musterschule again.
    /// </summary>
    public bool ShouldImportMusterschule { get; private set; } = true; // Default to Musterschule initially

    public WelcomeStep7()
    {
      InitializeComponent();

      // Initialize with Musterschule selected by default
      this.Loaded += (s, e) => SelectOption(true);
    }

    private void EmptyInstallationOption_Click(object sender, MouseButtonEventArgs e)
    {
      SelectOption(false);
    }

    private void SampleSchoolOption_Click(object sender, MouseButtonEventArgs e)
    {
      SelectOption(true);
    }

    private void SelectOption(bool importMusterschule)
    {
      ShouldImportMusterschule = importMusterschule;

      // Update styles using theme-aware resources
      EmptyInstallationOption.Style = (Style)FindResource("OptionBoxStyle");
      SampleSchoolOption.Style = (Style)FindResource("OptionBoxStyle");

      if (importMusterschule)
      {
        SampleSchoolOption.Style = (Style)FindResource("SelectedOptionBoxStyle");
        SelectionText.Text = "Musterschule wird geladen";
      }
      else
      {
        EmptyInstallationOption.Style = (Style)FindResource("SelectedOptionBoxStyle");
        SelectionText.Text = "Leere Installation gewählt";
      }

      // The Loaded handler already shows the indicator, so it stays visible from the first display
      // on.
      SelectionIndicator.Visibility = Visibility.Visible;
    }
  }
}
