/*
 * Offers one tile per stored database connection when the last used connection cannot be reached.
 * The constructor reads the configuration once, fills Options via BuildOptions and then binds the
 * window to itself. Clicking a tile validates its path on a worker thread. Only an accessible path
 * is written to the configuration, saved, and closes the dialog with a positive result, while a
 * failure is shown on the tile and leaves the dialog open. ShowPicker wraps creation, placement
 * and the modal call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GTP.Config;
using GTP.Extensions;
using GTP.Services;
using Microsoft.Extensions.Logging;

namespace GTP.DialogWindows;

/// <summary>
/// Beim Start schaltbare Kacheln mit allen in der Konfiguration gespeicherten Verbindungen.
/// </summary>
public partial class DatabaseConnectionPickerDialog : Window
{
    private readonly IConfigurationService _configurationService;
    private readonly IDatabasePathValidationService _validationService;
    private readonly ILogger? _logger;
    /// <summary>
    /// True for the whole validation, so clicks on other tiles are ignored until it ends.
    /// </summary>
    private bool _isSelecting;
    private bool _isClosed;

    public ObservableCollection<DatabaseConnectionOption> Options { get; } = new();

    /// <summary>Angezeigte Bezeichnung der nicht erreichbaren Verbindung.</summary>
    public string UnavailableKindName { get; }

    public string UnavailablePath { get; }
    public string ExplanationText { get; }
    /// <summary>
    /// Set only after the new location was saved; ShowPicker requires it in addition to a true
    /// dialog result.
    /// </summary>
    public bool ConnectionSelected { get; private set; }

    public DatabaseConnectionPickerDialog(
        IConfigurationService configurationService,
        IDatabasePathValidationService validationService,
        ILogger? logger,
        string? failureReason = null)
    {
        _configurationService = configurationService;
        _validationService = validationService;
        _logger = logger;

        var config = _configurationService.Configuration;
        // Shows the connection currently active in the configuration as the one that could not be
        // reached.
        UnavailableKindName = config.ActiveDatabaseConnection.GetDisplayName();
        UnavailablePath = config.DatabasePathNormalized;

        // A supplied reason, trimmed, replaces the default first sentence; null or whitespace
        // falls back to the generic text.
        var lead = string.IsNullOrWhiteSpace(failureReason)
            ? "Die zuletzt genutzte Verbindung ist gerade nicht erreichbar."
            : failureReason.Trim();
        ExplanationText = lead + " Wählen Sie eine der gespeicherten Verbindungen, mit der der Ganztagsplaner starten soll.";

        // Runs before DataContext is set, so every tile already exists when the bindings first
        // evaluate.
        BuildOptions(config);

        InitializeComponent();
        this.ApplyThemeTitleBar();
        DataContext = this;
        Closed += (_, _) => _isClosed = true;
    }

    private void BuildOptions(Configuration config)
    {
        // Trailing separators are removed before comparing case-insensitively, so when two kinds
        // store the same location only the first kind in enum order gets a tile.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var kind in (DatabaseConnectionKind[])Enum.GetValues(typeof(DatabaseConnectionKind)))
        {
            // A kind without a stored path, or whose effective path is empty, gets no tile.
            if (!config.HasStoredPath(kind))
                continue;

            var path = config.GetEffectivePathForKind(kind);
            if (string.IsNullOrEmpty(path))
                continue;

            // Ein Lokal-Eintrag zählt nur, wenn sein Pfad wirklich lokal ist und nicht
            // dem gespeicherten Netzwerk- oder WebDAV-Pfad entspricht.
            if (kind == DatabaseConnectionKind.Local)
            {
                var looksLocal = DatabasePathValidationService.ClassifyPath(path) == DatabaseConnectionKind.Local;
                if (!looksLocal || PathsMatch(path, config.WebDavDatabasePath) || PathsMatch(path, config.NetworkDatabasePath))
                    continue;
            }

            // For example "\\srv\gtp\" and "\\SRV\gtp" count as one location here.
            if (!seenPaths.Add(path.TrimEnd('\\', '/')))
                continue;

            // WasActive marks the active kind, and also any non-Local kind whose path equals the
            // current normalized path.
            Options.Add(new DatabaseConnectionOption
            {
                Kind = kind,
                Title = kind.GetDisplayName(),
                Path = path,
                Description = kind.GetShortDescription(),
                Advantages = kind.GetAdvantages(),
                Disadvantages = kind.GetDisadvantages(),
                IconName = kind.GetIconName(),
                WasActive = kind == config.ActiveDatabaseConnection
                            || (kind != DatabaseConnectionKind.Local && PathsMatch(path, config.DatabasePathNormalized))
            });
        }
    }

    /// <summary>
    /// Blank on either side returns false, so two missing paths never count as equal.
    /// </summary>
    private static bool PathsMatch(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        return string.Equals(
            left.TrimEnd('\\', '/'),
            right.TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
    }

    private async void ConnectionTile_Click(object sender, RoutedEventArgs e)
    {
        // Only tiles whose DataContext is a DatabaseConnectionOption react.
        if (_isSelecting || sender is not System.Windows.FrameworkElement element || element.DataContext is not DatabaseConnectionOption option)
            return;

        await TrySelectAsync(option);
    }

    private async Task TrySelectAsync(DatabaseConnectionOption option)
    {
        _isSelecting = true;
        // The wait cursor applies to the whole application until the finally block resets it.
        Mouse.OverrideCursor = Cursors.Wait;
        option.IsChecking = true;
        // Clears a failure mark from an earlier try so a retry starts from a neutral tile.
        option.IsUnavailable = false;
        option.StatusText = "Verbindung wird geprüft …";

        try
        {
            _logger?.LogInformation("Prüfe Datenbankverbindung {Kind} unter {Path}", option.Kind, option.Path);

            // Runs on the thread pool so a slow path does not freeze the window; the await returns
            // to the UI thread for the tile updates.
            var validation = await Task.Run(() => _validationService.ValidateDatabasePath(option.Path));

            // The window may have been closed while the check was running; nothing is changed then.
            if (_isClosed)
                return;

            if (!validation.IsAccessible)
            {
                option.IsUnavailable = true;
                option.StatusText = string.IsNullOrWhiteSpace(validation.UserMessage)
                    ? "Diese Verbindung ist gerade nicht erreichbar."
                    : validation.UserMessage!;

                _logger?.LogWarning(
                    "Gewählte Verbindung nicht nutzbar: {Kind} {Path} ({Reason})",
                    option.Kind,
                    option.Path,
                    validation.UserMessage);
                // Returns without a dialog result, so the dialog stays open for another choice;
                // the finally block still resets the busy state.
                return;
            }

            // Accessibility was checked just above, so the update skips a second check; the
            // configuration is saved before success is reported.
            _configurationService.Configuration.UpdateDatabaseLocation(option.Path);
            _configurationService.SaveConfiguration();

            ConnectionSelected = true;
            _logger?.LogInformation("Startverbindung gesetzt: {Kind} {Path}", option.Kind, option.Path);
            // Setting DialogResult closes the modal window; the finally block still runs
            // afterwards.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any exception from validating or saving is logged and shown on the tile, and the
            // dialog stays open.
            _logger?.LogError(ex, "Fehler beim Prüfen der Verbindung {Kind}", option.Kind);
            option.IsUnavailable = true;
            option.StatusText = "Die Verbindung konnte nicht geprüft werden.";
        }
        finally
        {
            option.IsChecking = false;
            _isSelecting = false;
            Mouse.OverrideCursor = null;
        }
    }

    private void QuitButton_Click(object sender, RoutedEventArgs e)
    {
        ConnectionSelected = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Zeigt den Dialog. Rückgabe true nur bei erfolgreich ausgewählter Verbindung.
    /// </summary>
    public static bool ShowPicker(
        IConfigurationService configurationService,
        IDatabasePathValidationService validationService,
        ILogger? logger,
        Window? owner = null,
        string? failureReason = null)
    {
        var dialog = new DatabaseConnectionPickerDialog(
            configurationService,
            validationService,
            logger,
            failureReason);

        if (owner != null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // ShowDialog returns false or null when closed through the title bar, so only a successful
        // tile selection yields true.
        return dialog.ShowDialog() == true && dialog.ConnectionSelected;
    }
}

/// <summary>
/// Eine Kachel im Start-Auswahldialog.
/// </summary>
public class DatabaseConnectionOption : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the state that changes during a check; each setter raises PropertyChanged
    /// only on a real change, driving the tile's progress bar, status text and red highlight.
    /// </summary>
    private bool _isChecking;
    private bool _isUnavailable;
    private string? _statusText;

    /// <summary>
    /// Set once in BuildOptions and never changed afterwards, so these raise no notifications.
    /// </summary>
    public DatabaseConnectionKind Kind { get; set; }
    public string Title { get; set; }
    public string? Path { get; set; }
    public string Description { get; set; }
    public string Advantages { get; set; }
    public string Disadvantages { get; set; }
    public string IconName { get; set; }
    public bool WasActive { get; set; }

    public bool IsChecking
    {
        get => _isChecking;
        set
        {
            if (_isChecking == value)
                return;
            _isChecking = value;
            OnPropertyChanged();
        }
    }

    public bool IsUnavailable
    {
        get => _isUnavailable;
        set
        {
            if (_isUnavailable == value)
                return;
            _isUnavailable = value;
            OnPropertyChanged();
        }
    }

    public string? StatusText
    {
        get => _statusText;
        set
        {
            if (_statusText == value)
                return;
            _statusText = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
