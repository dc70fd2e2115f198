/*
 * Backs the administration tab. Most properties read and write the shared Configuration object
 * directly and save it on every change, as TemplatesViewModel does; SaveConfiguration also shares
 * the settings through the database. The online title and description are saved when their field
 * loses focus (SaveOnlineTextConfiguration), the offering-type labels go to the OfferingTypeLabels
 * record (SaveOfferingTypeLabels), colours arrive from the view's ColorButtons by property name
 * (UpdateColorProperty), and the contact data is read and written through
 * ContactInformationService. The commands test the SMTP settings and open the administration
 * dialogs: configuration sync with the parent portal, consent topics, document store and the
 * online administration page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Extensions;
using GTP.Models;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using GTP.Utils;
using GTPPersistence.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ThemeMode = GTP.Config.ThemeMode;

namespace GTP.ViewModels;

public partial class AdministrationViewModel : ViewModelBase
{
    /// <summary>
    /// Configuration reads this service's object on every access. Every setting therefore reads and
    /// writes the object the service currently holds and saves.
    /// </summary>
    private readonly IConfigurationService _configurationService;
    private readonly IEmailService _emailService;
    /// <summary>
    /// Supplies each row's label (GetLabel), loads the four labels (GetLabelsAsync) and has its
    /// cache invalidated after SaveOfferingTypeLabels writes new ones.
    /// </summary>
    private readonly OfferingTypeLabelService _labelService;
    private readonly ILogger<AdministrationViewModel> _logger;
    /// <summary>
    /// Used for a fresh scope per database access (contact data, offering-type labels) and for the
    /// services the dialogs need.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// LoadContactInformationAsync replaces this object as a whole. The view edits its fields, and
    /// SaveContactInformationAsync writes that same instance.
    /// </summary>
    [ObservableProperty] private ContactInformation _contactInformation = new();
    /// <summary>
    /// Prefilled with the sender address in the constructor. It is never written to the
    /// configuration.
    /// </summary>
    [ObservableProperty] private string _testEmailRecipient = string.Empty;
    /// <summary>
    /// True while an SMTP test or a test mail runs. It is reset in finally, so a failing call also
    /// ends the busy state.
    /// </summary>
    [ObservableProperty] private bool _isSmtpBusy;
    /// <summary>
    /// The four label fields stay empty until LoadOfferingTypeLabelsAsync finishes.
    /// SaveOfferingTypeLabels writes what the view has entered here.
    /// </summary>
    [ObservableProperty] private string _groupUntil13Label = string.Empty;
    [ObservableProperty] private string _lunchLabel = string.Empty;
    [ObservableProperty] private string _learnTimeLabel = string.Empty;
    [ObservableProperty] private string _agLabel = string.Empty;

    /// <summary>
    /// One row per configured offering type with its start time and duration.
    /// </summary>
    public ObservableCollection<OfferingTimeSetting> OfferingTimes { get; } = new();

    /// <summary>
    /// A fixed choice for the font pickers. It is not read from the system.
    /// </summary>
    public List<string> FontFamilies { get; } = new() { "Arial", "Times New Roman", "Calibri", "Comic Sans MS", "Verdana" };

    /// <summary>
    /// Every value of AppTheme, offered in the theme selector.
    /// </summary>
    public IReadOnlyList<AppTheme> Themes { get; } = Enum.GetValues<AppTheme>();

    public AdministrationViewModel(
        IConfigurationService configurationService,
        IEmailService emailService,
        OfferingTypeLabelService labelService,
        ILogger<AdministrationViewModel> logger,
        IServiceProvider serviceProvider) : base(logger)
    {
        _configurationService = configurationService;
        _emailService = emailService;
        _labelService = labelService;
        _logger = logger;
        _serviceProvider = serviceProvider;

        // A null sender address becomes an empty string, so the text box never binds to null.
        TestEmailRecipient = Configuration.SmtpFromEmail ?? string.Empty;

        // One row per dictionary entry. Each row gets the entry's value and SaveConfiguration, so
        // an edit in a row saves the whole configuration. No dictionary means no rows. Labels come
        // from the service's state at this moment.
        foreach (var entry in Configuration.OfferingTimes ?? new Dictionary<OfferingType, OfferingTimeConfiguration>())
        {
            OfferingTimes.Add(new OfferingTimeSetting(entry.Key, _labelService.GetLabel(entry.Key), entry.Value, SaveConfiguration));
        }

        // Not awaited, and errors are logged inside. The label properties fill in later through
        // change notification.
        _ = LoadOfferingTypeLabelsAsync();
    }

    public Configuration Configuration => _configurationService.Configuration;

    #region SMTP

    /// <summary>
    /// Every setter below goes through Set, which writes the value, saves the configuration and
    /// raises PropertyChanged for the calling property. Each accepted change is one save.
    /// </summary>
    public string? SmtpServer { get => Configuration.SmtpServer; set => Set(value, v => Configuration.SmtpServer = v); }
    public int SmtpPort { get => Configuration.SmtpPort; set => Set(value, v => Configuration.SmtpPort = v); }
    public string? SmtpUsername { get => Configuration.SmtpUsername; set => Set(value, v => Configuration.SmtpUsername = v); }
    public bool SmtpUseSsl { get => Configuration.SmtpUseSsl; set => Set(value, v => Configuration.SmtpUseSsl = v); }
    public string? SmtpFromEmail { get => Configuration.SmtpFromEmail; set => Set(value, v => Configuration.SmtpFromEmail = v); }
    public string? SmtpFromName { get => Configuration.SmtpFromName; set => Set(value, v => Configuration.SmtpFromName = v); }
    public string? SmtpBccEmail { get => Configuration.SmtpBccEmail; set => Set(value, v => Configuration.SmtpBccEmail = v); }
    public bool SmtpTestMode { get => Configuration.SmtpTestMode; set => Set(value, v => Configuration.SmtpTestMode = v); }
    public int SmtpDelayBetweenEmails { get => Configuration.SmtpDelayBetweenEmails; set => Set(value, v => Configuration.SmtpDelayBetweenEmails = v); }

    /// <summary>
    /// Plain text for the view's password box; stored encrypted through SmtpPasswordDecrypted.
    /// </summary>
    public string? SmtpPassword { get => Configuration.SmtpPasswordDecrypted; set => Set(value, v => Configuration.SmtpPasswordDecrypted = v); }

    [RelayCommand]
    private async Task TestSmtpConnectionAsync()
    {
        // Disables the SMTP buttons that bind to the busy flag for the duration of the call.
        IsSmtpBusy = true;
        try
        {
            // The service returns a flag and a text. The text is shown in a success or an error
            // dialog; an exception shows its message instead.
            var (success, message) = await _emailService.TestSmtpConnectionAsync();
            if (success)
                DialogService.ShowSuccess(message, "SMTP-Verbindung");
            else
                DialogService.ShowError(message, "SMTP-Verbindung");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error testing SMTP connection");
            DialogService.ShowError($"Fehler beim Testen der SMTP-Verbindung:\n{ex.Message}", "SMTP-Verbindung");
        }
        finally
        {
            IsSmtpBusy = false;
        }
    }

    [RelayCommand]
    private async Task SendTestEmailAsync()
    {
        IsSmtpBusy = true;
        try
        {
            // The recipient is passed as entered, including an empty string; checking it is left
            // to the e-mail service.
            var (success, message) = await _emailService.SendTestEmailAsync(TestEmailRecipient);
            if (success)
                DialogService.ShowSuccess(message, "Test-E-Mail");
            else
                DialogService.ShowError(message, "Test-E-Mail");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending test e-mail");
            DialogService.ShowError($"Fehler beim Senden der Test-E-Mail:\n{ex.Message}", "Test-E-Mail");
        }
        finally
        {
            IsSmtpBusy = false;
        }
    }

    #endregion

    #region Kontaktdaten und Schuldaten

    /// <summary>
    /// Called by the view whenever the tab becomes visible; loads the primary contact record or
    /// starts an empty one.
    /// </summary>
    public void RefreshContactInformation()
    {
        // Not awaited, so the view is not held up. ContactInformation changes once the load
        // completes.
        _ = LoadContactInformationAsync();
    }

    private async Task LoadContactInformationAsync()
    {
        try
        {
            // A new scope for each load gives it its own scoped services. They are disposed when
            // the method ends.
            using var scope = _serviceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IContactInformationService>();
            // A missing record becomes an empty ContactInformation, so the view always has an
            // object to bind to.
            ContactInformation = await service.GetPrimaryContactInformationAsync() ?? new ContactInformation();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading contact information");
        }
    }

    [RelayCommand]
    private async Task SaveContactInformationAsync()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IContactInformationService>();
            // Saves the very instance the view has been editing.
            await service.SaveContactInformationAsync(ContactInformation);
            DialogService.ShowSuccess("Die Kontaktdaten wurden gespeichert.", "Kontaktdaten");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving contact information");
            DialogService.ShowError($"Die Kontaktdaten konnten nicht gespeichert werden:\n{ex.Message}", "Kontaktdaten");
        }
    }

    /// <summary>
    /// The school data fields bind to Configuration.SchoolInfo directly; this writes them.
    /// </summary>
    [RelayCommand]
    private void SaveSchoolInfo()
    {
        // The fields write into the configuration object through their bindings, so saving is all
        // that is left.
        SaveConfiguration();
        DialogService.ShowSuccess("Die Schuldaten wurden gespeichert.", "Schuldaten");
    }

    #endregion

    #region Farben, Schriften, Darstellung

    public string? HeadingForegroundColor => Configuration.HeadingForegroundColorString;
    public string? HeadingBackgroundColor => Configuration.HeadingBackgroundColorString;
    public string? HeaderRowForegroundColor => Configuration.HeaderRowForegroundColorString;
    public string? HeaderRowBackgroundColor => Configuration.HeaderRowBackgroundColorString;
    public string? EvenRowForegroundColor => Configuration.EvenRowForegroundColorString;
    public string? EvenRowBackgroundColor => Configuration.EvenRowBackgroundColorString;
    public string? OddRowForegroundColor => Configuration.OddRowForegroundColorString;
    public string? OddRowBackgroundColor => Configuration.OddRowBackgroundColorString;
    public string? AgBackgroundColor => Configuration.AgBackgroundColorString;
    public string? LunchBackgroundColor => Configuration.LunchBackgroundColorString;
    public string? LearntimeBackgroundColor => Configuration.LearntimeBackgroundColorString;
    public string? GroupBackgroundColor => Configuration.GroupBackgroundColorString;
    public string? FooterFontColor => Configuration.FooterFontColorString;
    public string? HintFontColor => Configuration.HintFontColorString;

    /// <summary>
    /// Stores a colour chosen in a ColorButton whose Tag names one of the colour properties above,
    /// e.g. "HeadingForegroundColor" writes Configuration.HeadingForegroundColorString. Unknown
    /// names are ignored.
    /// </summary>
    public void UpdateColorProperty(string propertyName, string color)
    {
        // The colour property is found by adding "String": "AgBackgroundColor" looks up
        // Configuration.AgBackgroundColorString. A missing property or one that is not a string is
        // logged and nothing is written.
        var property = typeof(Configuration).GetProperty(propertyName + "String");
        if (property == null || property.PropertyType != typeof(string))
        {
            _logger.LogWarning("Unknown colour property {PropertyName}", propertyName);
            return;
        }

        property.SetValue(Configuration, color);
        SaveConfiguration();
        // Raised under the view model's own name, so the getter of the matching colour property
        // above is read again.
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// The font settings follow the same write, save and notify pattern as the SMTP settings.
    /// </summary>
    public string? HeadingFontFamily { get => Configuration.HeadingFontFamily; set => Set(value, v => Configuration.HeadingFontFamily = v); }
    public int HeadingFontSize { get => Configuration.HeadingFontSize; set => Set(value, v => Configuration.HeadingFontSize = v); }
    public string? HeaderCellsFontFamily { get => Configuration.HeaderCellsFontFamily; set => Set(value, v => Configuration.HeaderCellsFontFamily = v); }
    public int HeaderCellsFontSize { get => Configuration.HeaderCellsFontSize; set => Set(value, v => Configuration.HeaderCellsFontSize = v); }
    public string? CellsFontFamily { get => Configuration.CellsFontFamily; set => Set(value, v => Configuration.CellsFontFamily = v); }
    public int CellsFontSize { get => Configuration.CellsFontSize; set => Set(value, v => Configuration.CellsFontSize = v); }
    public string? FooterFontFamily { get => Configuration.FooterFontFamily; set => Set(value, v => Configuration.FooterFontFamily = v); }
    public int FooterFontSize { get => Configuration.FooterFontSize; set => Set(value, v => Configuration.FooterFontSize = v); }
    public string? HintFontFamily { get => Configuration.HintFontFamily; set => Set(value, v => Configuration.HintFontFamily = v); }
    public int HintFontSize { get => Configuration.HintFontSize; set => Set(value, v => Configuration.HintFontSize = v); }

    /// <summary>
    /// Applies the chosen colour theme at once, in the current light/dark mode.
    /// </summary>
    public AppTheme SelectedTheme
    {
        get => Configuration.SelectedTheme;
        set
        {
            Set(value, v => Configuration.SelectedTheme = v);
            // Set has already saved the theme. It is then applied with the mode stored in the
            // configuration.
            ThemeManager.ApplyTheme(value, Configuration.SelectedThemeMode);
        }
    }

    /// <summary>
    /// Computed, with no field of its own; ToggleThemeMode raises its change notification.
    /// </summary>
    public bool IsDarkMode => Configuration.SelectedThemeMode == ThemeMode.Dark;

    /// <summary>
    /// Switches between light and dark mode after the user confirms it in ThemeModeChangeDialog.
    /// </summary>
    [RelayCommand]
    private void ToggleThemeMode()
    {
        // The target is always the opposite of the stored mode.
        var newMode = IsDarkMode ? ThemeMode.Light : ThemeMode.Dark;
        var dialog = new ThemeModeChangeDialog(newMode) { Owner = WindowHelper.GetSafeOwner() };
        // A cancelled or closed dialog leaves mode, configuration and look unchanged.
        if (dialog.ShowDialog() != true) return;

        // The mode is stored and saved before it is applied, and IsDarkMode is announced last so
        // the toggle shows the new state.
        Configuration.SelectedThemeMode = newMode;
        SaveConfiguration();
        ThemeManager.ApplyTheme(Configuration.SelectedTheme, newMode);
        OnPropertyChanged(nameof(IsDarkMode));
    }

    #endregion

    #region Online-Anmeldung

    public string OnlineParentAppUrl { get => Configuration.OnlineParentAppUrl; set => Set(value, v => Configuration.OnlineParentAppUrl = v); }

    /// <summary>
    /// Title and description are saved by SaveOnlineTextConfiguration when their field loses focus.
    /// </summary>
    public string OnlineTitle
    {
        get => Configuration.OnlineTitle;
        // Only the in-memory value and the binding are updated here; nothing is saved.
        set { Configuration.OnlineTitle = value; OnPropertyChanged(); }
    }

    public string OnlineDescription
    {
        get => Configuration.OnlineDescription;
        set { Configuration.OnlineDescription = value; OnPropertyChanged(); }
    }

    public bool OnlineShowOfferingTimes { get => Configuration.OnlineShowOfferingTimes; set => Set(value, v => Configuration.OnlineShowOfferingTimes = v); }
    public bool OnlineShowOfferingRooms { get => Configuration.OnlineShowOfferingRooms; set => Set(value, v => Configuration.OnlineShowOfferingRooms = v); }
    public bool OnlineShowOfferingTeachers { get => Configuration.OnlineShowOfferingTeachers; set => Set(value, v => Configuration.OnlineShowOfferingTeachers = v); }
    public bool OnlineShowOfferingAdditionalInfo { get => Configuration.OnlineShowOfferingAdditionalInfo; set => Set(value, v => Configuration.OnlineShowOfferingAdditionalInfo = v); }
    public bool OnlineAllowGapsInSelection { get => Configuration.OnlineAllowGapsInSelection; set => Set(value, v => Configuration.OnlineAllowGapsInSelection = v); }
    public bool OnlineAllowAgWishRanking { get => Configuration.OnlineAllowAgWishRanking; set => Set(value, v => Configuration.OnlineAllowAgWishRanking = v); }
    public bool OnlineRequireAllOfferingTypes { get => Configuration.OnlineRequireAllOfferingTypes; set => Set(value, v => Configuration.OnlineRequireAllOfferingTypes = v); }
    public bool OnlineRequireClassSelection { get => Configuration.OnlineRequireClassSelection; set => Set(value, v => Configuration.OnlineRequireClassSelection = v); }
    public bool OnlineDocumentStorageEnabled { get => Configuration.OnlineDocumentStorageEnabled; set => Set(value, v => Configuration.OnlineDocumentStorageEnabled = v); }
    /// <summary>
    /// Null means no deadline is set; the value is saved like the other settings.
    /// </summary>
    public DateTime? OnlineSelectionDeadline { get => Configuration.OnlineSelectionDeadline; set => Set(value, v => Configuration.OnlineSelectionDeadline = v); }

    public void SaveOnlineTextConfiguration()
    {
        // Called by the view when the title or description field loses focus, so both texts are
        // written in one save.
        SaveConfiguration();
    }

    /// <summary>
    /// Compares the portal's configuration with the local one. When they differ the user chooses in
    /// ConfigurationConflictDialog: the server's values are taken over locally, or the local values
    /// are sent to the server.
    /// </summary>
    [RelayCommand]
    private async Task SyncOnlineConfigurationAsync()
    {
        try
        {
            // Taken from the view model's provider, not from a new scope.
            var apiClient = _serviceProvider.GetRequiredService<OnlineParentAppApiClient>();
            OnlineParentAppConfigurationDto? serverConfig = null;
            // The lambda stores the server's answer in serverConfig. If it stays null the
            // comparison is skipped and the local values are sent.
            await ExecuteWithLoadingAsync(async () => serverConfig = await apiClient.GetServerConfigurationAsync(),
                "Konfiguration wird vom Server geladen...");

            var localConfig = OnlineParentAppConfigurationDto.FromConfiguration(Configuration);
            // When the server has no configuration or matches the local one, no dialog opens and
            // the local values go straight to the server.
            if (serverConfig != null && !serverConfig.IsEquivalentTo(localConfig))
            {
                var dialog = new ConfigurationConflictDialog(serverConfig, localConfig) { Owner = WindowHelper.GetSafeOwner() };
                // A cancelled dialog or the choice None ends the sync without sending anything.
                if (dialog.ShowDialog() != true || dialog.UserChoice == ConfigurationConflictDialog.ConflictResolution.None)
                    return;

                // Taking the server's values saves them locally and returns before anything is
                // sent. Any other choice falls through and sends the local values.
                if (dialog.UserChoice == ConfigurationConflictDialog.ConflictResolution.UseServer)
                {
                    serverConfig.ApplyToConfiguration(Configuration);
                    SaveConfiguration();
                    // Every bound setting may have changed.
                    OnPropertyChanged(string.Empty);
                    DialogService.ShowSuccess("Die Konfiguration des Servers wurde übernommen.", "Konfiguration synchronisiert");
                    return;
                }
            }

            // A null result is reported as an error with an empty message.
            ConfigurationSyncResult? result = null;
            await ExecuteWithLoadingAsync(async () => result = await apiClient.SyncConfigurationAsync(),
                "Konfiguration wird an den Server gesendet...");

            if (result?.Success == true)
                DialogService.ShowSuccess(result.Message ?? "Die Konfiguration wurde synchronisiert.", "Konfiguration synchronisiert");
            else
                DialogService.ShowError($"Die Konfiguration konnte nicht synchronisiert werden:\n{result?.Message}", "Fehler");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error synchronising the online configuration");
            DialogService.ShowError($"Fehler beim Synchronisieren der Konfiguration:\n{ex.Message}", "Fehler");
        }
    }

    [RelayCommand]
    private void OpenConsentManagement()
    {
        // ShowDialog supplies the owner and turns any failure while opening into an error dialog.
        ShowDialog(() => new ConsentManagementDialog(), "ConsentManagement");
    }

    [RelayCommand]
    private void OpenDocumentManagement()
    {
        // The dialog's view model comes from the view model's provider, with no new scope.
        ShowDialog(() => new DocumentManagementDialog(_serviceProvider.GetRequiredService<DocumentManagementDialogViewModel>()), "DocumentManagement");
    }

    /// <summary>
    /// Opens the parent portal's pages inside the program, titled with the licence owner.
    /// </summary>
    [RelayCommand]
    private void OpenOnlineAdmin()
    {
        // Without a server address the page cannot be opened, so the user is asked to enter one
        // first.
        if (string.IsNullOrWhiteSpace(Configuration.OnlineParentAppUrl))
        {
            DialogService.ShowInfo("Bitte tragen Sie zuerst die Server-URL der Online-Anmeldung ein.");
            return;
        }

        // A missing licence owner is passed as an empty string.
        ShowDialog(() => new OnlineAdminDialog(WindowHelper.GetSafeOwner(), Configuration.OnlineParentAppUrl, Configuration.LicenceOwner ?? string.Empty), "OnlineAdmin");
    }

    #endregion

    #region Angebotsbezeichnungen

    private async Task LoadOfferingTypeLabelsAsync()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            // The unit of work comes from a new scope, so its database access ends when this
            // method does.
            var labels = await _labelService.GetLabelsAsync(scope.ServiceProvider.GetRequiredService<GTPPersistence.Repositories.IUnitOfWork>());
            // Copied into the observable fields one by one, so each label box updates.
            GroupUntil13Label = labels.GroupUntil13Label;
            LunchLabel = labels.LunchLabel;
            LearnTimeLabel = labels.LearnTimeLabel;
            AgLabel = labels.AgLabel;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading offering type labels");
        }
    }

    /// <summary>
    /// Writes the four labels into the primary OfferingTypeLabels record (the one with the lowest
    /// Id, as the label service reads it; created when none exists) and reloads the label cache,
    /// which tells every view to show the new names.
    /// </summary>
    public async void SaveOfferingTypeLabels()
    {
        // Declared async void because the view calls it without awaiting. Every exception must be
        // caught here, because none can reach the caller.
        try
        {
            // The explicit block disposes scope and context before the cache is cleared and the
            // rows are relabelled.
            using (var scope = _serviceProvider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                // OrderBy makes the choice fixed when several label records exist.
                var labels = await context.OfferingTypeLabels.OrderBy(l => l.Id).FirstOrDefaultAsync();
                if (labels == null)
                {
                    labels = new OfferingTypeLabels();
                    // A new record is added to the context, so SaveChangesAsync inserts it. A
                    // loaded record is tracked, so the same call updates it.
                    context.OfferingTypeLabels.Add(labels);
                }
                labels.GroupUntil13Label = GroupUntil13Label;
                labels.LunchLabel = LunchLabel;
                labels.LearnTimeLabel = LearnTimeLabel;
                labels.AgLabel = AgLabel;
                await context.SaveChangesAsync();
            }

            // The label service would otherwise keep returning the old names.
            _labelService.InvalidateCache();
            foreach (var row in OfferingTimes)
            {
                // Label is observable, so each time row shows the new name at once.
                row.Label = _labelService.GetLabel(row.Type);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving offering type labels");
            DialogService.ShowError($"Die Bezeichnungen konnten nicht gespeichert werden:\n{ex.Message}", "Speicherfehler");
        }
    }

    #endregion

    /// <summary>
    /// Writes one setting, saves the configuration and notifies the binding.
    /// </summary>
    private void Set<T>(T value, Action<T> setter, [CallerMemberName] string? propertyName = null)
    {
        // Write, then save, then notify. Setting SmtpPort to 587 writes Configuration.SmtpPort =
        // 587, saves, and raises PropertyChanged("SmtpPort") through CallerMemberName.
        setter(value);
        SaveConfiguration();
        OnPropertyChanged(propertyName);
    }

    private void SaveConfiguration()
    {
        try
        {
            // If saving fails, the new value stays in the in-memory configuration; the user only
            // sees the error dialog.
            _configurationService.SaveConfiguration();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving administration settings");
            DialogService.ShowError($"Fehler beim Speichern der Einstellungen: {ex.Message}", "Speicherfehler");
        }
    }

    private void ShowDialog(Func<Window> createDialog, string name)
    {
        try
        {
            var dialog = createDialog();
            // ??= only fills a missing owner, so a dialog that sets its own owner keeps it.
            dialog.Owner ??= WindowHelper.GetSafeOwner();
            // Modal: the command returns only after the dialog closes.
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            // The name passed in identifies the dialog in the log entry.
            _logger.LogError(ex, "Fehler beim Öffnen des {Dialog}-Dialogs", name);
            DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
        }
    }
}

/// <summary>
/// Beginn und Dauer eines Angebotstyps; jede Änderung wird sofort gespeichert.
/// </summary>
public partial class OfferingTimeSetting : ObservableObject
{
    /// <summary>
    /// The configuration entry this row edits; StartTime and DurationMinutes read and write it
    /// directly.
    /// </summary>
    private readonly OfferingTimeConfiguration _time;
    /// <summary>
    /// The view model's SaveConfiguration, called after every change to the row.
    /// </summary>
    private readonly Action _save;

    /// <summary>
    /// Observable so the row shows new names after SaveOfferingTypeLabels.
    /// </summary>
    [ObservableProperty] private string _label;

    public OfferingType Type { get; }

    public OfferingTimeSetting(OfferingType type, string label, OfferingTimeConfiguration time, Action save)
    {
        Type = type;
        _label = label;
        _time = time;
        _save = save;
    }

    public string StartTime
    {
        get => _time.StartTime;
        // TimeRange is derived from the same entry, so it is announced as well as StartTime;
        // otherwise the displayed range would keep the old time.
        set { _time.StartTime = value; _save(); OnPropertyChanged(); OnPropertyChanged(nameof(TimeRange)); }
    }

    public int DurationMinutes
    {
        get => _time.DurationMinutes;
        // Same pattern as StartTime: write, save, then announce the value and the range.
        set { _time.DurationMinutes = value; _save(); OnPropertyChanged(); OnPropertyChanged(nameof(TimeRange)); }
    }

    /// <summary>
    /// Computed by the configuration entry and refreshed only through the notifications in the two
    /// setters.
    /// </summary>
    public string TimeRange => _time.TimeRange;
}
