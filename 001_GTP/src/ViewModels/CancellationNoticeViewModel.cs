/*
 * Drives the dialog for reporting that an all-day care activity is cancelled, from choosing the
 * activity and date through sending the e-mails to showing the results. Choosing an activity moves
 * the date to a matching weekday, checks it and rebuilds the recipient list from the students
 * enrolled in that activity. The send command is enabled only when those checks pass, and it can
 * run once per instance. It sends to each recipient in turn, with a pause between e-mails, and
 * then optionally publishes an online notice. A separate pair of commands lists the active online
 * notices and withdraws them; both are skipped when no announcement service could be resolved.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel für den Ausfall-Melde-Dialog.
/// Ermöglicht es, für ein bestimmtes Angebot und einen bestimmten Datum
/// eine Ausfall-Meldung an alle zugewiesenen Kinder zu versenden.
/// </summary>
public partial class CancellationNoticeViewModel : ObservableObject
{
    /// <summary>
    /// The announcement service is resolved in the constructor and stays null when it is
    /// unavailable. Every online-notice method checks for null before using it.
    /// </summary>
    private readonly IDataServiceProxy _dataService;
    private readonly IEmailService _emailService;
    private readonly Configuration _configuration;
    private readonly ILogger _logger;
    private readonly AnnouncementApiService? _announcementApiService;
    /// <summary>
    /// Set to true after a send has finished and never reset. It keeps input and the send command
    /// disabled for the rest of the dialog's life. Because it is a plain field, changes to it must
    /// be announced by hand.
    /// </summary>
    private bool _sendCompleted;
    /// <summary>
    /// Both counters are reset at the start of SendAsync and are read by the result text and by
    /// HasSentEmails.
    /// </summary>
    private int _successCount;
    private int _errorCount;
    /// <summary>
    /// Set to true only after a successful load, so EnsureAnnouncementsLoadedAsync tries again
    /// after a failed load.
    /// </summary>
    private bool _announcementsLoadedOnce;

    /// <summary>
    /// Wird ausgelöst, wenn ein Empfänger verarbeitet wird (für UI-Updates).
    /// </summary>
    public event EventHandler<CancellationRecipient>? RecipientProcessing;

    /// <summary>
    /// The date is set before the activity, so its change handler validates with no activity
    /// selected and leaves IsDateValid false. If no preselection is given, or none matches,
    /// SelectedOffering stays null and the initial summary prompt remains.
    /// </summary>
    public CancellationNoticeViewModel(
        IEnumerable<Offering> offerings,
        Offering? preselectedOffering,
        IDataServiceProxy dataService,
        IEmailService emailService,
        Configuration configuration,
        ILogger logger)
    {
        _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
        _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // A null offerings argument yields an empty list. Entries are ordered by weekday and then
        // by acronym.
        Offerings = new ObservableCollection<Offering>(
            (offerings ?? Enumerable.Empty<Offering>())
                .OrderBy(o => o.Day)
                .ThenBy(o => o.Acronym));
        Recipients = new ObservableCollection<CancellationRecipient>();

        // Test-Modus aus der aktuellen Konfiguration ableiten
        IsTestMode = _configuration.SmtpTestMode && !string.IsNullOrWhiteSpace(_configuration.SmtpBccEmail);
        TestModeEmail = _configuration.SmtpBccEmail ?? "";

        // Online-Ankündigung: nur wenn der AnnouncementApiService
        // (und damit Fernzugriff/Lizenz) verfügbar ist
        _announcementApiService = ResolveAnnouncementApiService();
        // Publishing also needs a non-blank licence key or a non-blank licence owner. The checkbox
        // starts ticked whenever publishing is possible.
        IsOnlinePublishAvailable = _announcementApiService != null &&
                                   (!string.IsNullOrWhiteSpace(_configuration.LicenceKey)
                                    || !string.IsNullOrWhiteSpace(_configuration.LicenceOwner));
        PublishOnlineFeed = IsOnlinePublishAvailable;
        ActiveAnnouncements = new ObservableCollection<AnnouncementDto>();

        // Standard: heute
        CancellationDate = DateTime.Today;

        // Angebot vorwählen, falls übergeben
        SelectedOffering = preselectedOffering != null
            ? Offerings.FirstOrDefault(o => o.Id == preselectedOffering.Id)
            : null;
    }

    public ObservableCollection<Offering> Offerings { get; }
    public ObservableCollection<CancellationRecipient> Recipients { get; }

    /// <summary>
    /// Gibt an, ob der Test-Modus aktiv ist (alle E-Mails gehen nur an die Test-Empfängeradresse).
    /// </summary>
    public bool IsTestMode { get; }

    /// <summary>
    /// Gibt an, ob eine Online-Ankündigung publiziert werden kann
    /// (Fernzugriff/API für Ankündigungen ist eingerichtet).
    /// </summary>
    public bool IsOnlinePublishAvailable { get; }

    /// <summary>
    /// Zuletzt geladene, aktive Online-Ankündigungen.
    /// </summary>
    public ObservableCollection<AnnouncementDto> ActiveAnnouncements { get; }

    /// <summary>
    /// Die aktuell konfigurierte Test-Empfängeradresse.
    /// </summary>
    public string TestModeEmail { get; }

    public string TestModeDescription
        => $"Alle E-Mails werden nur an {TestModeEmail} gesendet!\nDie echten Empfänger erhalten KEINE E-Mails.";

    /// <summary>
    /// Gibt an, ob Eingabefelder aktiv sind (nicht während des Versands und nachdem abgeschlossen wurde).
    /// </summary>
    public bool IsInputEnabled => !IsSending && !_sendCompleted;

    #region Validation & Recipient Loading

    /// <summary>
    /// Checks that the chosen date falls on the activity's weekday. Example: for a Wednesday
    /// activity and a Tuesday date, the message suggests the next Wednesday counted from today, not
    /// from the chosen date. If today is a Wednesday, it suggests today.
    /// </summary>
    private void ValidateDate()
    {
        if (SelectedOffering == null || !CancellationDate.HasValue)
        {
            IsDateValid = false;
            DateValidationMessage = null;
            // IsDateValid has no NotifyCanExecuteChangedFor attribute, so every exit path
            // refreshes the send command by hand.
            SendCommand.NotifyCanExecuteChanged();
            return;
        }

        DayOfWeek expected = ToDayOfWeek(SelectedOffering.Day);
        if (CancellationDate.Value.DayOfWeek != expected)
        {
            IsDateValid = false;
            DateTime suggested = GetNextOccurrence(SelectedOffering.Day, DateTime.Today);
            DateValidationMessage = $"Das Angebot \"{SelectedOffering.Acronym}\" findet " +
                                    $"{GetGermanDayNamePlural(SelectedOffering.Day)} statt. " +
                                    $"Bitte wählen Sie ein passendes Datum, z. B. {suggested:dd.MM.yyyy}.";
        }
        else
        {
            IsDateValid = true;
            DateValidationMessage = null;
        }

        SendCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds Recipients from scratch for the selected activity. It does not depend on the date,
    /// so only an activity change calls it.
    /// </summary>
    private void LoadRecipients()
    {
        Recipients.Clear();

        if (SelectedOffering == null)
        {
            SummaryText = "Bitte wählen Sie das ausfallende Angebot aus.";
            SendCommand.NotifyCanExecuteChanged();
            return;
        }

        try
        {
            // A student qualifies when any of their participations refers to the selected
            // activity's Id. Students whose Participations is null are skipped. The list is sorted
            // by last name and then first name.
            List<Student> students = _dataService.StudentsCollection
                .Where(s => s.Participations != null &&
                            s.Participations.Any(p => p.OfferingId == SelectedOffering.Id))
                .OrderBy(s => s.LastName)
                .ThenBy(s => s.FirstName)
                .ToList();

            foreach (Student student in students)
            {
                CancellationRecipient recipient = new()
                {
                    Student = student
                };
                recipient.SetInitialStatus();
                Recipients.Add(recipient);
            }

            UpdateSummary();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Ermitteln der Teilnehmer für Angebot {Offering}", SelectedOffering.Acronym);
            SummaryText = "Fehler beim Ermitteln der Teilnehmer.";
        }

        // CanSend depends on Recipients, which has no automatic link to the command, so the
        // command is refreshed here.
        SendCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Example: 5 enrolled children of whom 3 have a valid address gives "5 Kind(er) zugewiesen, 3
    /// E-Mail(s) werden versendet (2 ohne E-Mail-Adresse)". The test-mode note is appended after
    /// that.
    /// </summary>
    private void UpdateSummary()
    {
        int total = Recipients.Count;
        int withEmail = Recipients.Count(r => r.HasValidEmail);
        int withoutEmail = total - withEmail;

        if (total == 0)
        {
            SummaryText = "Diesem Angebot sind keine Kinder zugewiesen.";
            return;
        }

        string summary = $"{total} Kind(er) zugewiesen, {withEmail} E-Mail(s) werden versendet";
        if (withoutEmail > 0)
        {
            summary += $" ({withoutEmail} ohne E-Mail-Adresse)";
        }

        if (IsTestMode)
        {
            summary += " - TEST-MODUS AKTIV";
        }

        SummaryText = summary;
    }

    /// <summary>Wandelt einen <see cref="Day"/>-Wert in einen <see cref="DayOfWeek"/> um (Montag = 0 ... Freitag = 4).</summary>
    private static DayOfWeek ToDayOfWeek(Day day) =>
        day switch
        {
            Day.MONDAY => DayOfWeek.Monday,
            Day.TUESDAY => DayOfWeek.Tuesday,
            Day.WEDNESDAY => DayOfWeek.Wednesday,
            Day.THURSDAY => DayOfWeek.Thursday,
            Day.FRIDAY => DayOfWeek.Friday,
            _ => DayOfWeek.Monday
        };

    /// <summary>
    /// The loop counts the start date itself, so a matching start date is returned unchanged.
    /// Otherwise it advances at most six days; for example, from a Friday with target Monday it
    /// adds three days.
    /// </summary>
    private static DateTime GetNextOccurrence(Day day, DateTime from)
    {
        DayOfWeek target = ToDayOfWeek(day);
        DateTime date = from;
        while (date.DayOfWeek != target)
        {
            date = date.AddDays(1);
        }
        return date;
    }

    #endregion

    #region Send Operation

    /// <summary>
    /// All five conditions must hold. _sendCompleted makes sure a finished dialog can never send a
    /// second time.
    /// </summary>
    private bool CanSend()
    {
        return !IsSending
               && !_sendCompleted
               && SelectedOffering != null
               && IsDateValid
               && Recipients.Any(r => r.HasValidEmail);
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Works on a snapshot of the recipients that have a usable address, so the loop, the
        // progress value and the counts all refer to the same fixed set.
        List<CancellationRecipient> validRecipients = Recipients.Where(r => r.HasValidEmail).ToList();
        if (validRecipients.Count == 0)
        {
            DialogService.ShowInfo(
                "Es sind keine gültigen E-Mail-Adressen vorhanden.",
                "Keine Empfänger");
            return;
        }

        // Decided once, before confirmation, so the confirmation text and the later publishing
        // agree.
        bool publishOnline = IsOnlinePublishAvailable && PublishOnlineFeed;

        // The flag is read immediately after ShowConfirmAction, so sending goes ahead only if the
        // callback has set it to true by the time that call returns.
        bool confirmed = false;
        DialogService.ShowConfirmAction(
            $"{validRecipients.Count} E-Mail(s) an Eltern von {Recipients.Count} Kind(ern) senden?\n\n" +
            $"Angebot: {SelectedOffering.Acronym}" +
            (string.IsNullOrEmpty(SelectedOffering.Name) ? "" : $" - {SelectedOffering.Name}") +
            $"\nAusfall am: {CancellationDate:dd.MM.yyyy}" +
            (publishOnline ? "\n\nZusätzlich wird eine Ankündigung im Online-Feed veröffentlicht." : "") +
            (IsTestMode ? $"\n\nTEST-MODUS: Alle E-Mails gehen nur an {TestModeEmail}." : ""),
            r => confirmed = r,
            title: "Ausfall melden",
            kind: ConfirmKind.Primary,
            acceptText: "Senden",
            cancelText: "Abbrechen",
            icon: EFontAwesomeIcon.Solid_PaperPlane);

        if (!confirmed)
        {
            return;
        }

        IsSending = true;
        ShowProgress = true;
        // From here on, closing the dialog no longer reads as cancelling, because e-mails may
        // already have gone out.
        CloseButtonText = "Schließen";
        _successCount = 0;
        _errorCount = 0;

        // The pause between e-mails is at least 100 ms. A configured value of 0 or less becomes
        // 100, while 500 stays 500.
        int delayBetweenEmails = Math.Max(100, _configuration.SmtpDelayBetweenEmails);

        int currentItem = 0;
        foreach (CancellationRecipient recipient in validRecipients)
        {
            recipient.IsWaiting = false;
            recipient.IsProcessing = true;
            recipient.StatusText = "E-Mail wird gesendet...";
            recipient.StatusColor = "#1976D2";

            // Raised before each e-mail is sent, so subscribers see the recipient in its
            // processing state.
            RecipientProcessing?.Invoke(this, recipient);

            try
            {
                // CancellationDate is non-null here because CanSend requires IsDateValid, which
                // ValidateDate sets only when the date has a value.
                EmailResult result = await _emailService.SendCancellationNoticeAsync(
                    recipient.Student,
                    SelectedOffering,
                    CancellationDate!.Value,
                    AdditionalInformation);

                if (result.Success)
                {
                    recipient.IsProcessing = false;
                    recipient.IsSuccess = true;
                    recipient.StatusText = "Erfolgreich versendet";
                    recipient.StatusColor = "#4CAF50";
                    _successCount++;
                }
                else
                {
                    // An unsuccessful result is turned into an exception so that service failures
                    // and thrown errors share the same logging and status handling.
                    throw new Exception(result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Versand der Ausfall-Meldung an {Name} ({Email})",
                    recipient.FirstName + " " + recipient.LastName, recipient.Email);
                recipient.IsProcessing = false;
                recipient.IsError = true;
                recipient.StatusText = "Fehler: " + ex.Message;
                recipient.StatusColor = "#F44336";
                _errorCount++;
            }

            currentItem++;
            // Example: with 4 recipients, progress goes 25, 50, 75, 100. Failed recipients count
            // toward progress too.
            ProgressValue = (double)currentItem / validRecipients.Count * 100;

            // Pause nach jeder E-Mail
            await Task.Delay(delayBetweenEmails);
        }

        // Optionale Online-Ankündigung (nach dem E-Mail-Versand)
        if (publishOnline)
        {
            // Runs only after every e-mail has been attempted. Its own try/catch means a
            // publishing error never affects the e-mail results.
            await PublishOnlineAnnouncementAsync();
        }

        _sendCompleted = true;
        IsSending = false;
        ShowProgress = false;
        ShowResultSummary = true;
        ResultHasErrors = _errorCount > 0;

        string status = $"{_successCount} von {validRecipients.Count} Ausfall-Meldung(en) erfolgreich per E-Mail versendet";
        if (_errorCount > 0)
        {
            status += $" ({_errorCount} Fehler)";
        }

        if (IsTestMode)
        {
            status += " (im Test-Modus)";
        }

        ResultSummaryText = status;

        // Needed because _sendCompleted is a plain field and changing it raises no notification.
        OnPropertyChanged(nameof(IsInputEnabled));
        SendCommand.NotifyCanExecuteChanged();

        _logger.LogInformation(
            "Ausfall-Meldung für Angebot {Offering} am {Date}: {Success} erfolgreich, {Errors} Fehler",
            SelectedOffering.Acronym, CancellationDate?.ToString("dd.MM.yyyy"), _successCount, _errorCount);
    }

    /// <summary>Gibt an, ob mindestens eine E-Mail erfolgreich versandt wurde.</summary>
    public bool HasSentEmails => _successCount > 0;

    #endregion

    #region Online-Ankündigung

    /// <summary>
    /// Löst den AnnouncementApiService aus der DI-Container-Registrierung auf.
    /// </summary>
    private static AnnouncementApiService? ResolveAnnouncementApiService()
    {
        // Returns null when the application object is not App, when its ServiceProvider is null,
        // when the service is not registered, or when resolution throws. Any exception is
        // swallowed.
        try
        {
            if (System.Windows.Application.Current is App app)
                return app.ServiceProvider?.GetService(typeof(AnnouncementApiService)) as AnnouncementApiService;
        }
        catch
        {
            // DI-Container nicht verfügbar oder Fernzugriff nicht eingerichtet
        }
        return null;
    }

    /// <summary>
    /// Veröffentlicht eine Ankündigung über den ausgefallenen Kurs im Online-Feed.
    /// </summary>
    private async Task PublishOnlineAnnouncementAsync()
    {
        try
        {
            DateTime ausfallTag = CancellationDate!.Value;
            // The display name falls back to the acronym when the activity has no name.
            string angebotName = string.IsNullOrEmpty(SelectedOffering!.Name)
                ? SelectedOffering.Acronym
                : SelectedOffering.Name;

            string title = $"Ausfall: {angebotName} am {ausfallTag:dd.MM.yyyy}";
            string body = $"Das Angebot \"{angebotName}\" ({SelectedOffering.Acronym}) fällt am {GetGermanDayName(ausfallTag)}, {ausfallTag:dd.MM.yyyy},";
            // When the formatted time range is blank, the time clause is left out and the sentence
            // goes straight to "leider aus.".
            string timeInfo = OfferingTimeResolver.FormatEffectiveRange(SelectedOffering, _configuration.OfferingTimes);
            if (!string.IsNullOrWhiteSpace(timeInfo))
            {
                body += $" in der Zeit von {timeInfo} Uhr";
            }
            body += " leider aus.";
            if (!string.IsNullOrWhiteSpace(AdditionalInformation))
            {
                body += "\n\n" + AdditionalInformation!.Trim();
            }

            // Ankündigung automatisch bis zum Ende des Ausfall-Tages aktiv
            DateTime activeUntil = ausfallTag.Date.AddHours(23).AddMinutes(59).AddSeconds(59);

            // "CANCELLATION" is passed as the notice kind along with the title, body and expiry
            // time built above.
            PublishAnnouncementResult result = await _announcementApiService!.PublishAsync(
                "CANCELLATION",
                title,
                body,
                activeUntil);

            if (result.Success)
            {
                OnlinePublishFailed = false;
                OnlinePublishResultText = "Online-Ankündigung veröffentlicht";
                PublishedFeedUrl = result.FeedUrl;
                _logger.LogInformation("Online-Ankündigung zum Ausfall veröffentlicht (Id: {Id})", result.Id);
            }
            else
            {
                OnlinePublishFailed = true;
                OnlinePublishResultText = "Online-Veröffentlichung fehlgeschlagen: " + result.Message;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei der Online-Veröffentlichung der Ausfall-Meldung");
            OnlinePublishFailed = true;
            OnlinePublishResultText = "Online-Veröffentlichung fehlgeschlagen: " + ex.Message;
        }

        // Set on both the success path and the failure path, so the user always sees the outcome
        // of a publish attempt.
        ShowOnlinePublishResult = true;
    }

    /// <summary>
    /// Lädt die aktiven Online-Ankündigungen.
    /// </summary>
    [RelayCommand]
    private async Task LoadAnnouncementsAsync()
    {
        // IsLoadingAnnouncements blocks a second load while one is still running. Without a
        // service the command does nothing.
        if (_announcementApiService == null || IsLoadingAnnouncements)
        {
            return;
        }

        IsLoadingAnnouncements = true;
        AnnouncementsStatusText = "Online-Ankündigungen werden geladen...";

        try
        {
            List<AnnouncementDto> announcements = await _announcementApiService.GetAnnouncementsAsync();

            // The list is cleared only after the fetch succeeds, so a failed reload keeps the
            // previously shown notices.
            ActiveAnnouncements.Clear();
            // Only active notices are shown, newest first. A notice with no creation time sorts
            // last.
            foreach (AnnouncementDto announcement in announcements
                         .Where(a => a.Active)
                         .OrderByDescending(a => a.CreatedAt ?? DateTime.MinValue))
            {
                ActiveAnnouncements.Add(announcement);
            }

            _announcementsLoadedOnce = true;
            AnnouncementsStatusText = ActiveAnnouncements.Count == 0
                ? "Keine aktiven Online-Ankündigungen vorhanden."
                : $"{ActiveAnnouncements.Count} aktive Online-Ankündigung(en):";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Laden der Online-Ankündigungen");
            AnnouncementsStatusText = "Fehler beim Laden der Online-Ankündigungen: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so that an error never leaves loading blocked.
            IsLoadingAnnouncements = false;
        }
    }

    /// <summary>
    /// Stellt sicher, dass die Online-Ankündigungen einmalig geladen wurden.
    /// </summary>
    public async Task EnsureAnnouncementsLoadedAsync()
    {
        if (!_announcementsLoadedOnce)
        {
            await LoadAnnouncementsAsync();
        }
    }

    /// <summary>
    /// Zieht eine aktive Online-Ankündigung zurück.
    /// </summary>
    [RelayCommand]
    private async Task DeactivateAnnouncementAsync(AnnouncementDto? announcement)
    {
        if (announcement == null || _announcementApiService == null)
        {
            return;
        }

        bool confirmed = false;
        DialogService.ShowConfirmAction(
            $"Die Online-Ankündigung\n\n\"{announcement.Title}\"\n\nzurückziehen?",
            r => confirmed = r,
            title: "Ankündigung zurückziehen",
            kind: ConfirmKind.Warning,
            acceptText: "Zurückziehen",
            cancelText: "Abbrechen",
            icon: EFontAwesomeIcon.Solid_TriangleExclamation);

        if (!confirmed)
        {
            return;
        }

        // The notice is removed from the local list only when the service reports success. On
        // failure the list is left as it was and an error dialog is shown.
        DeactivateAnnouncementResult result = await _announcementApiService.DeactivateAsync(announcement.Id);
        if (result.Success)
        {
            ActiveAnnouncements.Remove(announcement);
            // Uses the same status texts as LoadAnnouncementsAsync, so the header stays consistent
            // after a removal.
            AnnouncementsStatusText = ActiveAnnouncements.Count == 0
                ? "Keine aktiven Online-Ankündigungen vorhanden."
                : $"{ActiveAnnouncements.Count} aktive Online-Ankündigung(en):";
        }
        else
        {
            DialogService.ShowError(
                "Die Ankündigung konnte nicht zurückgezogen werden.\n\n" + result.Message,
                "Zurückziehen fehlgeschlagen");
        }
    }

    /// <summary>
    /// Covers all seven weekdays; Sunday is the fallback branch. Used in the online notice text.
    /// </summary>
    private static string GetGermanDayName(DateTime date)
    {
        return date.DayOfWeek switch
        {
            DayOfWeek.Monday => "Montag",
            DayOfWeek.Tuesday => "Dienstag",
            DayOfWeek.Wednesday => "Mittwoch",
            DayOfWeek.Thursday => "Donnerstag",
            DayOfWeek.Friday => "Freitag",
            DayOfWeek.Saturday => "Samstag",
            _ => "Sonntag"
        };
    }

    /// <summary>
    /// Returns an empty string for any Day value outside Monday to Friday. Used in the date
    /// validation message.
    /// </summary>
    private static string GetGermanDayNamePlural(Day day)
    {
        return day switch
        {
            Day.MONDAY => "montags",
            Day.TUESDAY => "dienstags",
            Day.WEDNESDAY => "mittwochs",
            Day.THURSDAY => "donnerstags",
            Day.FRIDAY => "freitags",
            _ => ""
        };
    }

    #endregion

    #region Observable Properties

    /// <summary>
    /// Changing the activity refreshes the send command and, through OnSelectedOfferingChanged,
    /// fixes the date, validates it and reloads recipients.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private Offering? _selectedOffering;

    /// <summary>
    /// Changing the date refreshes the send command and, through OnCancellationDateChanged, runs
    /// the weekday check again.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private DateTime? _cancellationDate;

    /// <summary>
    /// Passed unchanged to each e-mail. For the online notice it is trimmed and appended after a
    /// blank line, but only when it is not blank.
    /// </summary>
    [ObservableProperty]
    private string? _additionalInformation;

    [ObservableProperty]
    private string? _dateValidationMessage;

    /// <summary>
    /// Written only by ValidateDate, and required by CanSend.
    /// </summary>
    [ObservableProperty]
    private bool _isDateValid;

    [ObservableProperty]
    private string? _summaryText = "Bitte wählen Sie das ausfallende Angebot aus.";

    [ObservableProperty]
    private bool _isSending;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private bool _showProgress;

    [ObservableProperty]
    private bool _showResultSummary;

    [ObservableProperty]
    private string? _resultSummaryText;

    [ObservableProperty]
    private bool _resultHasErrors;

    [ObservableProperty]
    private string? _closeButtonText = "Abbrechen";

    [ObservableProperty]
    private bool _publishOnlineFeed;

    [ObservableProperty]
    private bool _showOnlinePublishResult;

    [ObservableProperty]
    private string? _onlinePublishResultText;

    [ObservableProperty]
    private bool _onlinePublishFailed;

    [ObservableProperty]
    private string? _publishedFeedUrl;

    [ObservableProperty]
    private bool _isLoadingAnnouncements;

    [ObservableProperty]
    private string? _announcementsStatusText = "Noch nicht geladen.";

    #endregion

    #region Change Notification Partial Methods

    /// <summary>
    /// If the current date, or today when none is set, does not match the new activity's weekday,
    /// the date jumps to the next matching day counted from today. That change validates once
    /// through its own handler. ValidateDate is still called here, because when the date stays the
    /// same no handler runs. A null activity clears the recipients and shows the prompt again.
    /// </summary>
    partial void OnSelectedOfferingChanged(Offering? value)
    {
        if (value != null)
        {
            // Datum an die Termine des Angebots anpassen (falls nicht bereits passend)
            DateTime date = CancellationDate ?? DateTime.Today;
            if (date.DayOfWeek != ToDayOfWeek(value.Day))
            {
                CancellationDate = GetNextOccurrence(value.Day, DateTime.Today);
            }
        }

        ValidateDate();
        LoadRecipients();
    }

    /// <summary>
    /// Only validation is needed here, since the recipient list does not depend on the date.
    /// </summary>
    partial void OnCancellationDateChanged(DateTime? value)
    {
        ValidateDate();
    }

    /// <summary>
    /// Keeps the input fields and the send button in step with the sending state, because
    /// IsInputEnabled and CanSend both read IsSending.
    /// </summary>
    partial void OnIsSendingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsInputEnabled));
        SendCommand.NotifyCanExecuteChanged();
    }

    #endregion
}
