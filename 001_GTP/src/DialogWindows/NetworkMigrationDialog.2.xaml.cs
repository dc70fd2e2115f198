/*
 * Lets the user choose how to switch between a local and a network installation, in either
 * direction, by clicking one of two option panels or cancelling. The constructor stores the
 * direction, builds the XAML tree, then fills every heading and option text to suit that
 * direction. Each click handler records the choice in SelectedOption and closes the window with
 * DialogResult true, or false on cancel. The caller therefore shows the dialog modally and reads
 * Direction and SelectedOption once ShowDialog returns.
 */
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows;

public partial class NetworkMigrationDialog : Window
{
    /// <summary>
    /// What the user picked; None is the first member and therefore the property's value before any
    /// click, and it is set again on cancel.
    /// </summary>
    public enum NetworkMigrationOption
    {
        None,
        /// <summary>
        /// Meaning depends on Direction: copy local data to the network, or copy the network
        /// database to this computer.
        /// </summary>
        MigrateExisting,
        /// <summary>
        /// For LocalToNetwork this means connecting to the shared database without copying; for
        /// NetworkToLocal the dialog text describes switching to the local standard database
        /// without copying network data.
        /// </summary>
        ConnectToExisting
    }
    
    /// <summary>
    /// Decides every visible text, but not which option value a handler sets, so callers must read
    /// both properties together.
    /// </summary>
    public enum MigrationDirection
    {
        LocalToNetwork,
        NetworkToLocal
    }
    
    /// <summary>
    /// Changed only by the three handlers, so it is meaningful only after ShowDialog has returned.
    /// </summary>
    public NetworkMigrationOption SelectedOption { get; private set; }
    public MigrationDirection Direction { get; private set; }
    
    /// <summary>
    /// Direction must be set before UpdateDialogForDirection runs, and that method must follow
    /// InitializeComponent because it writes to named elements InitializeComponent creates.
    /// Swapping these lines would either show the default direction's texts or throw on null
    /// element fields.
    /// </summary>
    public NetworkMigrationDialog(MigrationDirection direction = MigrationDirection.LocalToNetwork)
    {
        Direction = direction;
        InitializeComponent();
        this.ApplyThemeTitleBar();
        UpdateDialogForDirection();
        
        // Setup click handlers
        MigrateOptionBorder.MouseLeftButtonUp += MigrateOptionBorder_MouseLeftButtonUp;
        // A Border has no Click event, so each panel reacts to the left mouse button being
        // released over it.
        ExistingOptionBorder.MouseLeftButtonUp += ExistingOptionBorder_MouseLeftButtonUp;
    }

    private void MigrateOptionBorder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectedOption = NetworkMigrationOption.MigrateExisting;
        // Setting DialogResult on a window opened with ShowDialog ends the modal loop and makes
        // ShowDialog return true; on a window opened with Show it throws
        // InvalidOperationException.
        DialogResult = true;
        Close();
    }

    private void ExistingOptionBorder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectedOption = NetworkMigrationOption.ConnectToExisting;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Resets the choice to None, so a caller that checks only SelectedOption still sees that
        // nothing was chosen.
        SelectedOption = NetworkMigrationOption.None;
        DialogResult = false;
        Close();
    }
    
    /// <summary>
    /// Both branches write the same set of elements, so whichever direction runs, no text from the
    /// XAML defaults remains visible.
    /// </summary>
    private void UpdateDialogForDirection()
    {
        // Any value other than LocalToNetwork goes to the else branch, including an undefined
        // value cast to the enum.
        if (Direction == MigrationDirection.LocalToNetwork)
        {
            // Local to Network
            Title = "Zu Netzwerkinstallation wechseln";
            HeaderTitle.Text = "Zu Netzwerkinstallation wechseln";
            HeaderDescription.Text = "Wählen Sie, wie Sie zu einer Netzwerkinstallation wechseln möchten";
            InfoText.Text = "Wählen Sie die passende Option für Ihre Situation:";
            
            MigrateOptionTitle.Text = "Lokale Installation ins Netzwerk übertragen";
            MigrateOptionUseCase.Text = "Ich habe zuhause/am Einzelarbeitsplatz Daten eingegeben und möchte diese jetzt für alle Arbeitsplätze verfügbar machen";
            // Clearing first replaces the description instead of appending to it. The heading and
            // bullets are built as inlines because a plain Text string cannot mix a semibold
            // heading with normal-weight lines.
            MigrateOptionDescription.Inlines.Clear();
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.Run("Was passiert:") { FontWeight = System.Windows.FontWeights.SemiBold });
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Ihre aktuellen lokalen Daten werden ins Netzwerk kopiert"));
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Alle anderen Arbeitsplätze können dann mit diesen Daten arbeiten"));
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Ihre lokalen Daten bleiben dabei erhalten"));
            MigrateOptionHint.Text = "Empfohlen für neue Netzwerkinstallationen";
            
            ExistingOptionTitle.Text = "Mit bestehender Netzwerkdatenbank verbinden";
            ExistingOptionUseCase.Text = "Ich möchte die Daten der gemeinsamen Datenbank nutzen, nicht meine lokalen Daten";
            // Same layout for the second panel: a semibold heading run, then three bullet runs
            // separated by LineBreak elements.
            ExistingOptionDescription.Inlines.Clear();
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.Run("Was passiert:") { FontWeight = System.Windows.FontWeights.SemiBold });
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Sie verbinden sich mit der bestehenden gemeinsamen Datenbank"));
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Ihre lokalen Daten werden NICHT übertragen"));
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Sie arbeiten dann mit den Daten der Netzwerkdatenbank"));
            ExistingOptionHint.Text = "Nur wählen, wenn bereits eine Netzwerkdatenbank existiert";
        }
        else
        {
            // Network to Local
            Title = "Zu lokaler Installation wechseln";
            HeaderTitle.Text = "Zu lokaler Installation wechseln";
            HeaderDescription.Text = "Wählen Sie, wie Sie zu einer lokalen Installation wechseln möchten";
            InfoText.Text = "Wählen Sie die passende Option für Ihre Situation:";
            
            MigrateOptionTitle.Text = "Netzwerkdatenbank lokal kopieren";
            MigrateOptionUseCase.Text = "Ich bin in der Schule und möchte den aktuellen Datenbestand auf meinen Computer kopieren, um zuhause weiterzuarbeiten";
            MigrateOptionDescription.Inlines.Clear();
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.Run("Was passiert:") { FontWeight = System.Windows.FontWeights.SemiBold });
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Die aktuelle Netzwerkdatenbank wird auf Ihren Computer kopiert"));
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Sie können dann auch ohne Netzwerkzugriff arbeiten"));
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            MigrateOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Änderungen wirken sich nur auf Ihren Computer aus"));
            MigrateOptionHint.Text = "Empfohlen, um aktuelle Daten zu behalten";
            
            ExistingOptionTitle.Text = "Zur lokalen Standarddatenbank wechseln";
            ExistingOptionUseCase.Text = "Ich benötige eine komplett neue, eigene Datenbank ohne die Netzwerkdaten";
            ExistingOptionDescription.Inlines.Clear();
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.Run("Was passiert:") { FontWeight = System.Windows.FontWeights.SemiBold });
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Wechsel zur lokalen Einzelplatzinstallation"));
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Die Netzwerkdaten werden NICHT kopiert"));
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.LineBreak());
            ExistingOptionDescription.Inlines.Add(new System.Windows.Documents.Run("• Sie beginnen mit einer leeren oder vorhandenen lokalen Datenbank"));
            ExistingOptionHint.Text = "Aktuelle Netzwerkdaten werden nicht kopiert";
        }
    }
}
