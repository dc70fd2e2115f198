/*
 * Drives a dialog for managing consent topics. It copies topics from the live configuration into
 * an editable list when it is constructed, and changes them through a modal edit dialog. It
 * validates the list, gives keys to topics that lack one and writes it back to the configuration,
 * and it sends the active topics to the server. Publishing always saves locally first. A separate
 * refresh joins students who have online codes with the server's topics and statuses into a
 * matrix. It then raises StatusTopicsChanged, and the CSV export reads only the data from the last
 * successful refresh. Both async commands share IsBusy, and each clears it in a finally block.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Services;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel for the consent management dialog
/// </summary>
public partial class ConsentManagementDialogViewModel : ObservableObject
{
    private readonly IDataService _dataService;
    private readonly ConsentApiService _consentApiService;
    /// <summary>
    /// Read on every access through the Configuration property, so a save writes into the live
    /// configuration object before it is persisted.
    /// </summary>
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<ConsentManagementDialogViewModel> _logger;

    /// <summary>
    /// Set only after a publish is confirmed and during a status refresh, and always reset by the
    /// finally blocks.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedTopic))]
    private ConsentTopicItem? _selectedTopic;

    [ObservableProperty]
    private int _statusStudentsCount;

    [ObservableProperty]
    private int _statusTopicsCount;

    /// <summary>
    /// True only when the refresh produced at least one row and at least one server topic.
    /// </summary>
    [ObservableProperty]
    private bool _hasStatusData;

    /// <summary>
    /// Topic list bound to the "Themen" tab
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ConsentTopicItem> _topics = new();

    /// <summary>
    /// Rows of the status matrix
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ConsentStatusRow> _statusRows = new();

    /// <summary>
    /// The published topic definitions backing the status matrix columns
    /// </summary>
    public List<ConsentTopicDto> StatusTopics { get; private set; } = new();

    /// <summary>
    /// Current configuration
    /// </summary>
    private Config.Configuration Configuration => _configurationService.Configuration;

    /// <summary>
    /// The dialog window
    /// </summary>
    public Window? DialogWindow { get; set; }

    /// <summary>
    /// Raised when the status data has been refreshed
    /// </summary>
    public event EventHandler? StatusTopicsChanged;

    /// <summary>
    /// True when a topic is selected
    /// </summary>
    public bool HasSelectedTopic => SelectedTopic != null;

    public ConsentManagementDialogViewModel(
        IDataService dataService,
        ConsentApiService consentApiService,
        IConfigurationService configurationService,
        ILogger<ConsentManagementDialogViewModel> logger)
    {
        _dataService = dataService;
        _consentApiService = consentApiService;
        _configurationService = configurationService;
        _logger = logger;

        // Topics load at construction, so the configuration service must already hold its
        // configuration when this view model is created.
        LoadTopicsFromConfiguration();
    }

    #region Topic Management (Tab "Themen")

    /// <summary>
    /// Loads the editable topics from the local configuration
    /// </summary>
    private void LoadTopicsFromConfiguration()
    {
        // A null topic list counts as empty, which leaves Topics empty and SelectedTopic null.
        var configTopics = Configuration.ConsentTopics ?? new List<ConsentTopicConfig>();

        // Items are copies, so edits reach the configuration only when
        // TrySaveTopicsToConfiguration writes them back.
        Topics = new ObservableCollection<ConsentTopicItem>(
            configTopics.Select(t => new ConsentTopicItem
            {
                Key = t.Key,
                Title = t.Title,
                Text = t.Text,
                IsActive = t.IsActive
            }));

        SelectedTopic = Topics.FirstOrDefault();
    }

    [RelayCommand]
    private void AddTopic()
    {
        // Key stays unset and is derived from the title on the next save or publish.
        var newItem = new ConsentTopicItem
        {
            Title = string.Empty,
            Text = string.Empty,
            IsActive = true
        };

        var dialog = new ConsentTopicEditDialog(newItem, isNew: true)
        {
            Owner = DialogWindow
        };

        // On cancel the new item is discarded and the list stays unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        dialog.ApplyTo(newItem);
        Topics.Add(newItem);
        SelectedTopic = newItem;
    }

    [RelayCommand]
    private void EditTopic()
    {
        var current = SelectedTopic;
        if (current == null)
        {
            return;
        }

        // The dialog receives the live item, and its values are applied to that item only when the
        // user confirms with OK.
        var dialog = new ConsentTopicEditDialog(current, isNew: false)
        {
            Owner = DialogWindow
        };

        if (dialog.ShowDialog() == true)
        {
            dialog.ApplyTo(current);
        }
    }

    [RelayCommand]
    private void SaveTopics()
    {
        // Every false return from the helper sets the message, which justifies the null-forgiving
        // operator.
        if (!TrySaveTopicsToConfiguration(out var error))
        {
            DialogService.ShowError(error!, DialogWindow, "Speichern nicht möglich");
            return;
        }

        // The count includes inactive topics, because all topics are saved.
        DialogService.ShowSuccess($"{Topics.Count} Einwilligungs-Themen lokal gespeichert.", DialogWindow, "Gespeichert");
    }

    [RelayCommand]
    private async Task PublishTopicsAsync()
    {
        try
        {
            // Saving comes first, so a validation error blocks publishing. Once this save
            // succeeds, the local configuration stays changed even if the user then cancels or the
            // server call fails.
            if (!TrySaveTopicsToConfiguration(out var error))
            {
                DialogService.ShowError(error!, DialogWindow, "Veröffentlichen nicht möglich");
                return;
            }

            var activeTopics = Topics.Where(t => t.IsActive).ToList();

            // Empty titles were already rejected by the save, so in practice this catches active
            // topics without text and lists them by title.
            var incompleteTopics = activeTopics.Where(t => string.IsNullOrWhiteSpace(t.Title) || string.IsNullOrWhiteSpace(t.Text)).ToList();
            if (incompleteTopics.Count > 0)
            {
                DialogService.ShowError(
                    $"Folgende aktive Themen haben keinen Titel oder keinen Einwilligungstext:\n\n{string.Join("\n", incompleteTopics.Select(t => $"• {t.Title}"))}\n\nBitte vervollständigen Sie die Themen oder deaktivieren Sie sie.",
                    DialogWindow, "Unvollständige Themen");
                return;
            }

            // With no active topics, the warning says that publishing an empty list deactivates
            // every topic on the server.
            var confirmMessage = activeTopics.Count > 0
                ? $"Möchten Sie {activeTopics.Count} aktive Einwilligungs-Themen auf dem Server veröffentlichen?\n\n" +
                  $"Nicht mehr enthaltene Themen werden auf dem Server deaktiviert.\n" +
                  $"Bei geändertem Text müssen Eltern erneut zustimmen."
                : "Es sind keine aktiven Themen vorhanden.\n\nBeim Veröffentlichen werden dadurch ALLE Themen auf dem Server deaktiviert. Fortfahren?";

            if (!DialogService.ConfirmAction(confirmMessage, DialogWindow, "Auf Server veröffentlichen",
                ConfirmKind.Primary, "Veröffentlichen", "Abbrechen", EFontAwesomeIcon.Solid_Share))
            {
                return;
            }

            // Set only after confirmation. The early returns still pass through the finally block,
            // which resets the flag harmlessly.
            IsBusy = true;

            // Title and text are trimmed for the server, while the local configuration keeps the
            // text untrimmed.
            var dtos = activeTopics.Select(t => new ConsentTopicDto
            {
                Key = t.Key,
                Title = t.Title?.Trim(),
                Text = t.Text?.Trim()
            }).ToList();

            var result = await _consentApiService.PublishTopicsAsync(dtos);

            if (result.Success)
            {
                // The await may finish after the dialog has closed, and a closed window can't be
                // used as Owner, so the result dialog appears only while the window is still
                // loaded.
                if (DialogWindow?.IsLoaded == true)
                {
                    // The second argument is the number of inactive topics, for example 5 topics
                    // with 3 active gives 2.
                    var resultDialog = new ConsentPublishResultDialog(result.ActiveTopics, Topics.Count - activeTopics.Count)
                    {
                        Owner = DialogWindow
                    };
                    resultDialog.ShowDialog();
                }
            }
            else
            {
                DialogService.ShowError(result.Message, DialogWindow, "Fehler beim Veröffentlichen");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Veröffentlichen der Einwilligungs-Themen");
            DialogService.ShowError($"Fehler beim Veröffentlichen:\n{ex.Message}", DialogWindow, "Fehler");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The steps run in a fixed order: reject missing titles, generate missing keys, reject
    /// duplicate keys, then replace the configuration and persist it.
    /// </summary>
    private bool TrySaveTopicsToConfiguration(out string? errorMessage)
    {
        errorMessage = null;

        try
        {
            var missingTitles = Topics.Where(t => string.IsNullOrWhiteSpace(t.Title)).ToList();
            if (missingTitles.Count > 0)
            {
                errorMessage = "Jedes Thema benötigt einen Titel.";
                return false;
            }

            // Ensure every topic has a key
            var existingKeys = Topics.Where(t => !string.IsNullOrWhiteSpace(t.Key)).Select(t => t.Key).ToList();
            foreach (var topic in Topics.Where(t => string.IsNullOrWhiteSpace(t.Key)))
            {
                // Generated keys are assigned to the items even if the duplicate check below then
                // fails.
                topic.Key = ConsentTopicSlug.Generate(topic.Title, existingKeys);
                existingKeys.Add(topic.Key);
            }

            // Detect duplicate keys
            var duplicateKeys = Topics.GroupBy(t => t.Key, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicateKeys.Count > 0)
            {
                errorMessage = $"Doppelte Themen-Schlüssel gefunden: {string.Join(", ", duplicateKeys)}";
                return false;
            }

            // The whole list is replaced, inactive topics included. Titles are trimmed here, but
            // text is not.
            Configuration.ConsentTopics = Topics.Select(t => new ConsentTopicConfig
            {
                Key = t.Key,
                Title = t.Title?.Trim(),
                Text = t.Text,
                IsActive = t.IsActive
            }).ToList();

            // The in-memory configuration already holds the new list. If persisting throws, the
            // catch below turns the exception into a message, but that list stays in memory.
            _configurationService.SaveConfiguration();
            _logger.LogInformation("{Count} Einwilligungs-Themen lokal gespeichert", Topics.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Speichern der Einwilligungs-Themen");
            errorMessage = $"Fehler beim Speichern:\n{ex.Message}";
            return false;
        }
    }

    #endregion

    #region Status Tab

    [RelayCommand]
    private async Task RefreshStatusAsync()
    {
        try
        {
            IsBusy = true;
            _logger.LogInformation("Aktualisiere Einwilligungs-Status");

            // Students without an online code are left out. If none remain, the method returns
            // before any server call and the previous matrix stays in place.
            var allStudents = await _dataService.GetAllStudentsAsync();
            var studentsWithCodes = allStudents.Where(s => !string.IsNullOrWhiteSpace(s.OnlineRegistrationCode)).ToList();

            if (studentsWithCodes.Count == 0)
            {
                DialogService.ShowInfo("Keine Kinder mit Online-Codes gefunden.\n\nBitte erstellen Sie zuerst Codes für die Kinder.",
                    DialogWindow, "Keine Codes", "OK", EFontAwesomeIcon.Solid_Circle_info);
                return;
            }

            var serverTopics = await _consentApiService.GetTopicsAsync();
            // The statuses returned are matched to students locally by normalized code and topic
            // key.
            var allStatuses = await _consentApiService.GetStatusAsync(null);

            // Processing goes on even without topics. The rows then have no cells and
            // HasStatusData becomes false.
            if (serverTopics.Count == 0)
            {
                DialogService.ShowInfo(
                    "Auf dem Server sind keine Einwilligungs-Themen veröffentlicht.\n\nBitte veröffentlichen Sie zuerst Ihre Themen (Tab \"Themen\").",
                    DialogWindow, "Keine Themen", "OK", EFontAwesomeIcon.Solid_Circle_info);
            }

            // When the same code and key appear twice, the first status in the server's order
            // wins. The key comparison here is ordinal and case-sensitive, unlike the duplicate
            // check used when saving.
            var statusLookup = allStatuses
                .GroupBy(s => (Code: NormalizeCode(s.StudentCode), s.ConsentKey))
                .ToDictionary(g => g.Key, g => g.First());

            var rows = new List<ConsentStatusRow>();

            // Rows sort by class name, with classless students first, then by last name and first
            // name.
            foreach (var student in studentsWithCodes.OrderBy(s => s.SchoolClass?.Name).ThenBy(s => s.LastName).ThenBy(s => s.FirstName))
            {
                // Normalized the same way as the server codes, so "ab 12" matches "AB12".
                var normalizedCode = NormalizeCode(student.OnlineRegistrationCode);
                var row = new ConsentStatusRow
                {
                    FirstName = student.FirstName,
                    LastName = student.LastName,
                    ClassName = student.SchoolClass?.Name ?? "-"
                };

                foreach (var topic in serverTopics)
                {
                    // A missing entry leaves status null, which BuildCell turns into a pending
                    // cell.
                    statusLookup.TryGetValue((normalizedCode, topic.Key), out var status);
                    // Cells are keyed by topic key, which the export uses to look them up per
                    // column.
                    row.Cells[topic.Key] = BuildCell(status);
                }

                rows.Add(row);
            }

            // Topics, rows and counters are replaced together and only after a successful load, so
            // a failed refresh keeps the old matrix for export.
            StatusTopics = serverTopics;
            StatusRows = new ObservableCollection<ConsentStatusRow>(rows);
            StatusStudentsCount = rows.Count;
            StatusTopicsCount = serverTopics.Count;
            HasStatusData = rows.Count > 0 && serverTopics.Count > 0;

            StatusTopicsChanged?.Invoke(this, EventArgs.Empty);

            _logger.LogInformation("Einwilligungs-Status geladen: {Students} Kinder x {Topics} Themen", rows.Count, serverTopics.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Aktualisieren des Einwilligungs-Status");
            DialogService.ShowError($"Fehler beim Abrufen des Einwilligungs-Status:\n{ex.Message}", DialogWindow, "Fehler");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Text constants for the status matrix cells
    /// </summary>
    private const string StatusGranted = "Zugestimmt";
    private const string StatusRevoked = "Widerrufen";
    /// <summary>
    /// Also used by the export when a row has no cell for a topic.
    /// </summary>
    private const string StatusPending = "Offen";
    private const string StatusOutdated = "Erneut nötig";

    /// <summary>
    /// Builds the matrix cell for one student/topic combination
    /// </summary>
    /// <param name="status">Existing status for this combination, or null when the parent has not decided yet</param>
    private static ConsentStatusCell BuildCell(ParentConsentStatusDto? status)
    {
        if (status is null)
        {
            return new ConsentStatusCell
            {
                Text = StatusPending,
                Tooltip = "Die Eltern haben zu diesem Thema noch keine Entscheidung getroffen."
            };
        }

        // A cell that is not granted always counts as revoked, whatever its text version.
        if (!status.Granted)
        {
            return new ConsentStatusCell
            {
                Text = StatusRevoked,
                Tooltip = status.RevokedAt is null ? "Die Einwilligung wurde widerrufen." : $"Widerrufen am {status.RevokedAt:dd.MM.yyyy HH:mm}"
            };
        }

        // A grant given for another text version requires renewed consent. If both versions are
        // null, the strings compare equal and the cell counts as granted.
        if (!string.Equals(status.ConsentTextVersion, status.CurrentTopicVersion, StringComparison.Ordinal))
        {
            return new ConsentStatusCell
            {
                Text = StatusOutdated,
                Tooltip = "Der Einwilligungstext wurde seit der Zustimmung geändert - die Eltern müssen erneut zustimmen."
            };
        }

        return new ConsentStatusCell
        {
            Text = StatusGranted,
            Tooltip = status.GrantedAt is null ? "Die Einwilligung wurde erteilt." : $"Zugestimmt am {status.GrantedAt:dd.MM.yyyy HH:mm}"
        };
    }

    private static string NormalizeCode(string? code)
    {
        // Null becomes an empty string. Only normal spaces are removed, so " x y " becomes "XY"
        // but tabs remain.
        return code?.ToUpperInvariant().Replace(" ", "") ?? string.Empty;
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        try
        {
            // The export uses only the data from the last refresh and never loads anything itself.
            if (StatusRows.Count == 0 || StatusTopics.Count == 0)
            {
                DialogService.ShowInfo("Keine Statusdaten vorhanden.\n\nBitte aktualisieren Sie zuerst den Status.",
                    DialogWindow, "Kein Export möglich", "OK", EFontAwesomeIcon.Solid_Circle_info);
                return;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV Dateien (*.csv)|*.csv",
                FileName = $"Einwilligungen_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // Passing true writes a UTF-8 byte order mark, so readers can tell the file is UTF-8
            // and read the umlauts correctly.
            var encoding = new System.Text.UTF8Encoding(true);

            // Passing false overwrites any existing file at the chosen path.
            using (var writer = new StreamWriter(saveDialog.FileName, false, encoding))
            {
                // Header: one column per topic title
                var header = new List<string> { "Nachname", "Vorname", "Klasse" };
                // The column order follows StatusTopics, the same order the cells are read in
                // below.
                header.AddRange(StatusTopics.Select(t => t.Title));
                await writer.WriteLineAsync(string.Join(";", header.Select(EscapeCsvField)));

                // Data
                foreach (var row in StatusRows)
                {
                    var values = new List<string> { row.LastName, row.FirstName, row.ClassName };
                    // A topic without a cell is exported as pending.
                    values.AddRange(StatusTopics.Select(t => row.Cells.TryGetValue(t.Key, out var cell) ? cell.Text : StatusPending));
                    await writer.WriteLineAsync(string.Join(";", values.Select(EscapeCsvField)));
                }
            }

            DialogService.ShowSuccess($"Die Statusliste wurde erfolgreich nach\n{saveDialog.FileName}\nexportiert.",
                DialogWindow, "Export erfolgreich");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim CSV-Export der Einwilligungen");
            DialogService.ShowError($"Fehler beim Export:\n{ex.Message}", DialogWindow, "Fehler");
        }
    }

    private static string EscapeCsvField(string? field)
    {
        if (field is null) field = string.Empty;

        // Fields that contain the separator, a quote or a line break are quoted and inner quotes
        // are doubled. For example, a;"b becomes "a;""b".
        if (field.Contains(';') || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        return field;
    }

    #endregion

    #region Dialog Commands

    [RelayCommand]
    private void Close()
    {
        // Only closes the window, with no save, so unsaved topic edits are lost.
        DialogWindow?.Close();
    }

    #endregion
}
