using System;
using System.Windows;
using System.Windows.Media;
using FontAwesome6;
using GTP.Config;
using GTP.Extensions;

namespace GTP.DialogWindows;

/// <summary>
/// Dialog for confirming school year change with backup and optional data retraction
/// </summary>
public partial class SchoolYearChangeDialog : Window
{
    /// <summary>
    /// Optional; when null the dialog keeps its local backup layout, because the cloud check below
    /// needs the service.
    /// </summary>
    private readonly IConfigurationService? _configurationService;

    /// <summary>
    /// Initializes a new instance of the <see cref="SchoolYearChangeDialog"/> class
    /// </summary>
    /// <param name="configurationService">Configuration service for cloud mode detection</param>
    public SchoolYearChangeDialog(IConfigurationService configurationService = null)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        // The backup date shown uses the format "yyyy-MM-dd_HH-mm", e.g. 2024-08-01_14-05. It is
        // set once at construction, so it does not change while the dialog stays open.
        _configurationService = configurationService;
        
        // Set current date as backup date
        this.BackupDateText.Text = DateTime.Now.ToString("yyyy-MM-dd_HH-mm");
        
        // Update UI for cloud mode
        UpdateBackupSectionForCloudStatus();
        
        // Handle checkbox logic - retracting offerings automatically retracts selections
        this.RetractOfferingsCheckBox.Checked += (s, e) =>
        {
            // Keeps the rule that retracting offerings also retracts selections, matching the
            // label "inklusive Wahlen".
            if (this.RetractOfferingsCheckBox.IsChecked == true)
            {
                this.RetractSelectionsCheckBox.IsChecked = true;
            }
        };
        
        // Unchecking selections also unchecks offerings, so RetractOfferings is never true while
        // RetractSelections is false.
        this.RetractSelectionsCheckBox.Unchecked += (s, e) =>
        {
            if (this.RetractOfferingsCheckBox.IsChecked == true)
            {
                this.RetractOfferingsCheckBox.IsChecked = false;
            }
        };
    }
    
    /// <summary>
    /// Gets whether class change should be performed
    /// </summary>
    public bool PerformClassChange => this.PerformClassChangeCheckBox.IsChecked == true;
    
    /// <summary>
    /// Gets whether to retract selections in all classes
    /// </summary>
    public bool RetractSelections => this.RetractSelectionsCheckBox.IsChecked == true;
    
    /// <summary>
    /// Gets whether to retract offerings in all classes (also retracts selections)
    /// </summary>
    public bool RetractOfferings => this.RetractOfferingsCheckBox.IsChecked == true;

    /// <summary>
    /// Gets whether to retract codes in all classes
    /// </summary>
    public bool RetractCodes => this.RetractCodesCheckBox.IsChecked == true;
    
    /// <summary>
    /// Updates the backup section to reflect cloud storage status
    /// </summary>
    private void UpdateBackupSectionForCloudStatus()
    {
        // Only an explicit true switches to the cloud layout; a missing service or configuration
        // keeps the default local-backup warning.
        if (_configurationService?.Configuration?.IsRemoteDataAccess == true)
        {
            // Cloud mode - update UI to indicate cloud backup
            this.BackupSectionBorder.Style = (Style)this.FindResource("InfoBoxStyle");
            this.BackupSectionIcon.Icon = EFontAwesomeIcon.Solid_Cloud;
            this.BackupSectionIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2196F3"));
            this.BackupSectionTitle.Text = "Cloud-Betrieb";
            this.BackupSectionTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2196F3"));
            // In cloud mode the name panel is collapsed, so the backup name and date text are not
            // shown.
            this.BackupSectionText.Text = "Da Sie im Cloud-Betrieb arbeiten, wird ein Remote-Backup der Server-Datenbank erstellt und lokal gespeichert.";
            
            // Hide backup name field for cloud mode (auto-generated)
            this.BackupNamePanel.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
    
    /// <summary>
    /// Handles the Continue button click
    /// </summary>
    /// <param name="sender">Event sender</param>
    /// <param name="e">Event arguments</param>
    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the option properties are read after this; setting DialogResult here is how callers
        // of ShowDialog know the user chose to continue.
        this.DialogResult = true;
        this.Close();
    }
    
    /// <summary>
    /// Handles the Cancel button click
    /// </summary>
    /// <param name="sender">Event sender</param>
    /// <param name="e">Event arguments</param>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
