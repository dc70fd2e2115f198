/*
 * Offers two ways to move the database from one connection kind to another: copy the current data
 * to the target, or connect to data already there. The choice is reported back to the caller. The
 * constructor fixes the source and target and derives Direction from them. It then fills every
 * header and option text from those two kinds and wires the two clickable option borders.
 * GetCopyTexts and GetConnectTexts return an OptionTexts bundle for each source and target pair,
 * and SetBulletDescription turns its bullet list into formatted lines. The caller reads
 * SelectedOption after ShowDialog returns, because this class performs no copy or connection
 * itself.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using FontAwesome6;
using GTP.Config;
using GTP.Extensions;

namespace GTP.DialogWindows;

public partial class NetworkMigrationDialog : Window
{
    /// <summary>
    /// Choice the caller reads after the dialog closes; None also results when the window is closed
    /// without clicking either option, because None is the initial value.
    /// </summary>
    public enum NetworkMigrationOption
    {
        None = 0,
        MigrateExisting = 1,
        ConnectToExisting = 2
    }

    /// <summary>
    /// Coarse direction derived in the constructor. Every move that does not start at Local counts
    /// as NetworkToLocal, including WebDav to NetworkShare.
    /// </summary>
    public enum MigrationDirection
    {
        LocalToNetwork = 0,
        NetworkToLocal = 1
    }

    public NetworkMigrationOption SelectedOption { get; private set; } = NetworkMigrationOption.None;
    public MigrationDirection Direction { get; private set; }
    /// <summary>
    /// Fixed at construction; the header icon and every text in the dialog are derived from these
    /// two values.
    /// </summary>
    public DatabaseConnectionKind SourceKind { get; }
    public DatabaseConnectionKind TargetKind { get; }

    public NetworkMigrationDialog(DatabaseConnectionKind sourceKind, DatabaseConnectionKind targetKind)
    {
        SourceKind = sourceKind;
        TargetKind = targetKind;
        // Only a move from Local to a non-Local kind yields LocalToNetwork. For example, WebDav to
        // NetworkShare gives NetworkToLocal, and so does Local to Local.
        Direction = (sourceKind == DatabaseConnectionKind.Local && targetKind != DatabaseConnectionKind.Local)
            ? MigrationDirection.LocalToNetwork
            : MigrationDirection.NetworkToLocal;

        // The named elements filled and wired below exist only after InitializeComponent, so the
        // texts and event handlers must come after this call.
        InitializeComponent();
        this.ApplyThemeTitleBar();

        UpdateDialogForDirection();

        // A click anywhere on an option border picks that option; the cancel button is wired in
        // the XAML instead.
        MigrateOptionBorder.MouseLeftButtonUp += MigrateOptionBorder_MouseLeftButtonUp;
        ExistingOptionBorder.MouseLeftButtonUp += ExistingOptionBorder_MouseLeftButtonUp;
    }

    /// <summary>
    /// Direction-only form used by DialogService's legacy overload: LocalToNetwork means Local to
    /// NetworkShare, NetworkToLocal the reverse.
    /// </summary>
    public NetworkMigrationDialog(MigrationDirection direction = MigrationDirection.LocalToNetwork)
        : this(direction == MigrationDirection.LocalToNetwork ? DatabaseConnectionKind.Local : DatabaseConnectionKind.NetworkShare,
               direction == MigrationDirection.LocalToNetwork ? DatabaseConnectionKind.NetworkShare : DatabaseConnectionKind.Local)
    {
    }

    private void MigrateOptionBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog, and WPF throws if the
        // window was opened with Show instead. The option is stored first so it is already in
        // place when the caller resumes.
        SelectedOption = NetworkMigrationOption.MigrateExisting;
        DialogResult = true;
        Close();
    }

    private void ExistingOptionBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        SelectedOption = NetworkMigrationOption.ConnectToExisting;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Reports None together with a false result. Because this is the IsCancel button, pressing
        // Escape also lands here.
        SelectedOption = NetworkMigrationOption.None;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Works from SourceKind and TargetKind only. Both option cards are filled in the same order:
    /// title, use case, bullet list, hint.
    /// </summary>
    private void UpdateDialogForDirection()
    {
        var source = SourceKind.GetDisplayName();
        var target = TargetKind.GetDisplayName();

        Title = $"Zu {target} wechseln";
        // The header repeats the window title, so it must be read after Title is assigned above.
        HeaderTitle.Text = Title;
        HeaderDescription.Text = $"Wählen Sie, wie Sie von {source} zu {target} wechseln möchten";
        InfoText.Text = "Wählen Sie die passende Option für Ihre Situation:";
        HeaderIcon.Icon = IconFor(TargetKind);

        var copyTexts = GetCopyTexts(SourceKind, TargetKind);
        MigrateOptionTitle.Text = copyTexts.Title;
        MigrateOptionUseCase.Text = copyTexts.UseCase;
        SetBulletDescription(MigrateOptionDescription, copyTexts.Bullets);
        MigrateOptionHint.Text = copyTexts.Hint;

        var connectTexts = GetConnectTexts(SourceKind, TargetKind);
        ExistingOptionTitle.Text = connectTexts.Title;
        ExistingOptionUseCase.Text = connectTexts.UseCase;
        SetBulletDescription(ExistingOptionDescription, connectTexts.Bullets);
        ExistingOptionHint.Text = connectTexts.Hint;
    }

    /// <summary>
    /// WebDav shows a cloud and Local a laptop. Every other kind, NetworkShare included, gets the
    /// generic database icon.
    /// </summary>
    private static EFontAwesomeIcon IconFor(DatabaseConnectionKind kind) => kind switch
    {
        DatabaseConnectionKind.WebDav => EFontAwesomeIcon.Solid_Cloud,
        DatabaseConnectionKind.Local => EFontAwesomeIcon.Solid_Laptop,
        _ => EFontAwesomeIcon.Solid_Database
    };

    /// <summary>
    /// Rebuilds the block's inlines: a semi-bold heading, then each bullet on its own line behind a
    /// bullet sign. Three bullets give 7 inlines (1 heading, 3 line breaks, 3 runs); an empty array
    /// leaves only the heading.
    /// </summary>
    private static void SetBulletDescription(System.Windows.Controls.TextBlock block, string[] bullets)
    {
        // Clearing first makes a repeated call replace the earlier content instead of appending to
        // it.
        block.Inlines.Clear();
        block.Inlines.Add(new Run("Was passiert:") { FontWeight = System.Windows.FontWeights.SemiBold });

        foreach (var bullet in bullets)
        {
            block.Inlines.Add(new LineBreak());
            block.Inlines.Add(new Run("• " + bullet));
        }
    }

    /// <summary>
    /// Immutable bundle of the four texts one option card shows. Bullets keeps the array reference
    /// passed in rather than a copy of it.
    /// </summary>
    private readonly struct OptionTexts
    {
        public OptionTexts(string title, string useCase, string[] bullets, string hint)
        {
            Title = title;
            UseCase = useCase;
            Bullets = bullets;
            Hint = hint;
        }

        public string Title { get; }
        public string UseCase { get; }
        public string[] Bullets { get; }
        public string Hint { get; }
    }

    /// <summary>
    /// Checks the six ordered pairs of Local, NetworkShare and WebDav in turn, and the first match
    /// wins. Any other pair, such as the same kind on both sides or a kind outside these three,
    /// falls through to generic text.
    /// </summary>
    private static OptionTexts GetCopyTexts(DatabaseConnectionKind source, DatabaseConnectionKind target)
    {
        if (source == DatabaseConnectionKind.Local && target == DatabaseConnectionKind.NetworkShare)
            return new OptionTexts(
                "Lokale Installation ins Netzwerk übertragen",
                "Ich habe zuhause oder am Einzelarbeitsplatz Daten eingegeben und möchte diese jetzt für alle Arbeitsplätze auf dem Schulserver verfügbar machen",
                new[] {
                    "Ihre aktuellen lokalen Daten werden auf das Netzwerklaufwerk kopiert",
                    "Alle anderen Arbeitsplätze können dann mit diesen Daten arbeiten",
                    "Ihre lokalen Daten bleiben am bisherigen Ort erhalten"
                },
                "Empfohlen für neue Netzwerkinstallationen");

        if (source == DatabaseConnectionKind.Local && target == DatabaseConnectionKind.WebDav)
            return new OptionTexts(
                "Lokale Datenbank in den WebDAV-Ordner kopieren",
                "Ich möchte meine lokalen Daten in den Cloud-Ordner legen, um von außerhalb der Schule weiterzuarbeiten",
                new[] {
                    "Ihre aktuellen lokalen Daten werden in den WebDAV-/Cloud-Ordner kopiert",
                    "Sie können danach von außerhalb der Schule mit dieser Datei arbeiten",
                    "Ihre lokalen Daten bleiben am bisherigen Ort erhalten"
                },
                "Empfohlen, um aktuelle Daten zu behalten");

        if (source == DatabaseConnectionKind.NetworkShare && target == DatabaseConnectionKind.Local)
            return new OptionTexts(
                "Netzwerkdatenbank lokal kopieren",
                "Ich bin in der Schule und möchte den aktuellen Datenbestand auf meinen Computer kopieren, um zuhause weiterzuarbeiten",
                new[] {
                    "Die aktuelle Netzwerkdatenbank wird auf Ihren Computer kopiert",
                    "Sie können dann auch ohne Netzwerkzugriff arbeiten",
                    "Änderungen wirken sich nur auf Ihren Computer aus"
                },
                "Empfohlen, um aktuelle Daten zu behalten");

        if (source == DatabaseConnectionKind.WebDav && target == DatabaseConnectionKind.Local)
            return new OptionTexts(
                "WebDAV-Datenbank lokal kopieren",
                "Ich möchte den aktuellen Datenbestand aus dem Cloud-Ordner auf diesen Computer kopieren",
                new[] {
                    "Die aktuelle WebDAV-Datenbank wird auf Ihren Computer kopiert",
                    "Sie können dann auch ohne Cloud-Verbindung arbeiten",
                    "Änderungen wirken sich nur auf Ihren Computer aus"
                },
                "Empfohlen, um aktuelle Daten zu behalten");

        if (source == DatabaseConnectionKind.NetworkShare && target == DatabaseConnectionKind.WebDav)
            return new OptionTexts(
                "Netzwerkdatenbank in den WebDAV-Ordner kopieren",
                "Ich möchte die aktuellen Schuldaten in den Cloud-Ordner kopieren, um von außerhalb der Schule weiterzuarbeiten",
                new[] {
                    "Die aktuelle Netzwerkdatenbank wird in den WebDAV-/Cloud-Ordner kopiert",
                    "Sie arbeiten danach mit der Kopie im Cloud-Ordner",
                    "Die Datei auf dem Schulserver bleibt erhalten"
                },
                "Empfohlen, um aktuelle Daten zu behalten");

        if (source == DatabaseConnectionKind.WebDav && target == DatabaseConnectionKind.NetworkShare)
            return new OptionTexts(
                "WebDAV-Datenbank auf das Netzwerklaufwerk kopieren",
                "Ich möchte die Daten aus dem Cloud-Ordner auf den Schulserver legen, damit alle Arbeitsplätze damit arbeiten können",
                new[] {
                    "Die aktuelle WebDAV-Datenbank wird auf das Netzwerklaufwerk kopiert",
                    "Alle anderen Arbeitsplätze können dann mit diesen Daten arbeiten",
                    "Die Datei im Cloud-Ordner bleibt erhalten"
                },
                "Empfohlen, um aktuelle Daten zu behalten");

        // Fallback for unlisted pairs. It names only the target, so the source kind never appears
        // in this text.
        return new OptionTexts(
            $"Datenbank nach {target.GetDisplayName()} kopieren",
            $"Ich möchte die aktuellen Daten nach {target.GetDisplayName()} kopieren und dort weiterarbeiten",
            new[] {
                $"Die aktuelle Datenbank wird nach {target.GetDisplayName()} kopiert",
                "Sie arbeiten danach mit der Kopie",
                "Die bisherige Datei bleibt am alten Ort erhalten"
            },
            "Empfohlen, um aktuelle Daten zu behalten");
    }

    /// <summary>
    /// Uses the same pair dispatch as GetCopyTexts, but the texts describe using data that already
    /// exists at the target. The two moves to Local instead describe switching to the local
    /// standard database without copying anything.
    /// </summary>
    private static OptionTexts GetConnectTexts(DatabaseConnectionKind source, DatabaseConnectionKind target)
    {
        if (source == DatabaseConnectionKind.Local && target == DatabaseConnectionKind.NetworkShare)
            return new OptionTexts(
                "Mit bestehender Netzwerkdatenbank verbinden",
                "Ich möchte die Daten der gemeinsamen Datenbank nutzen, nicht meine lokalen Daten",
                new[] {
                    "Sie verbinden sich mit der bestehenden gemeinsamen Datenbank",
                    "Ihre lokalen Daten werden NICHT übertragen",
                    "Sie arbeiten dann mit den Daten der Netzwerkdatenbank"
                },
                "Nur wählen, wenn bereits eine Netzwerkdatenbank existiert");

        if (source == DatabaseConnectionKind.Local && target == DatabaseConnectionKind.WebDav)
            return new OptionTexts(
                "Mit bestehender WebDAV-Datenbank verbinden",
                "Im Cloud-Ordner liegt bereits eine Datenbank, die ich nutzen möchte",
                new[] {
                    "Sie verbinden sich mit der bestehenden Datei im WebDAV-/Cloud-Ordner",
                    "Ihre lokalen Daten werden NICHT übertragen",
                    "Sie arbeiten dann mit den Daten aus dem Cloud-Ordner"
                },
                "Nur wählen, wenn im Cloud-Ordner bereits eine Datenbank existiert");

        if (source == DatabaseConnectionKind.NetworkShare && target == DatabaseConnectionKind.Local)
            return new OptionTexts(
                "Zur lokalen Standarddatenbank wechseln",
                "Ich benötige eine komplett neue, eigene Datenbank ohne die Netzwerkdaten",
                new[] {
                    "Wechsel zur lokalen Einzelplatzinstallation",
                    "Die Netzwerkdaten werden NICHT kopiert",
                    "Sie beginnen mit einer leeren oder vorhandenen lokalen Datenbank"
                },
                "Aktuelle Netzwerkdaten werden nicht kopiert");

        if (source == DatabaseConnectionKind.WebDav && target == DatabaseConnectionKind.Local)
            return new OptionTexts(
                "Zur lokalen Standarddatenbank wechseln",
                "Ich benötige eine komplett neue, eigene Datenbank ohne die Cloud-Daten",
                new[] {
                    "Wechsel zur lokalen Einzelplatzinstallation",
                    "Die WebDAV-Daten werden NICHT kopiert",
                    "Sie beginnen mit einer leeren oder vorhandenen lokalen Datenbank"
                },
                "Aktuelle Cloud-Daten werden nicht kopiert");

        if (source == DatabaseConnectionKind.NetworkShare && target == DatabaseConnectionKind.WebDav)
            return new OptionTexts(
                "Mit bestehender WebDAV-Datenbank verbinden",
                "Im Cloud-Ordner liegt bereits eine Datenbank. Die Netzwerkdatenbank soll nicht kopiert werden",
                new[] {
                    "Sie verbinden sich mit der bestehenden Datei im WebDAV-/Cloud-Ordner",
                    "Die Netzwerkdaten werden NICHT kopiert",
                    "Sie arbeiten dann mit den Daten aus dem Cloud-Ordner"
                },
                "Nur wählen, wenn im Cloud-Ordner bereits eine Datenbank existiert");

        if (source == DatabaseConnectionKind.WebDav && target == DatabaseConnectionKind.NetworkShare)
            return new OptionTexts(
                "Mit bestehender Netzwerkdatenbank verbinden",
                "Auf dem Schulserver liegt bereits die gemeinsame Datenbank. Die Cloud-Daten sollen nicht kopiert werden",
                new[] {
                    "Sie verbinden sich mit der bestehenden Datei auf dem Netzwerklaufwerk",
                    "Die WebDAV-Daten werden NICHT kopiert",
                    "Sie arbeiten dann mit den Daten auf dem Schulserver"
                },
                "Nur wählen, wenn auf dem Schulserver bereits eine Datenbank existiert");

        // Fallback for unlisted pairs. Unlike the copy fallback, it names both the target and the
        // source.
        return new OptionTexts(
            $"Mit bestehender {target.GetDisplayName()} verbinden",
            $"Am Ziel liegt bereits eine Datenbank, die ich nutzen möchte, nicht die aktuellen Daten von {source.GetDisplayName()}",
            new[] {
                $"Sie verbinden sich mit einer bestehenden Datei unter {target.GetDisplayName()}",
                "Die aktuellen Daten werden NICHT kopiert",
                "Sie arbeiten dann mit den Daten am neuen Ort"
            },
            "Nur wählen, wenn am Ziel bereits eine Datenbank existiert");
    }
}
