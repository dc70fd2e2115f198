/*
 * Drives the assistant chat panel: it holds the message list, the user's input, the current
 * selection context and the chosen chat and SQL models, and passes each query with its context and
 * history to the chat service. InitializeAsync must run first; it brings up the chat service, the
 * model lists and the availability check, and adds setup hints while the service cannot be
 * reached. Service events are marshalled onto the WPF dispatcher before they touch bound state.
 * Picking a model in the UI is pushed back to the model services on a background task, and
 * equality checks keep those round trips from repeating. Cleanup removes the event handlers the
 * constructor adds.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Services.AI;
using GTP.Models;
using GTP.UI.Services.Proxy;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel für ChatBot-Funktionalität
/// </summary>
public partial class ChatBotViewModel : ViewModelBase
{
    /// <summary>
    /// Services injected through the constructor. Each is checked for null there, so the rest of
    /// the class uses them without further checks.
    /// </summary>
    private readonly IChatBotService _chatBotService;
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly IOllamaInstallationService _installationService;
    private readonly IDataContextService _dataContextService;
    private readonly IModelManagementService _modelManagementService;
    private readonly ISqlModelService _sqlModelService;

    /// <summary>
    /// Makes InitializeAsync run only once. It is set even when initialization fails, so the
    /// refresh and install commands clear it before they call InitializeAsync again.
    /// </summary>
    public bool IsInitialized { get; private set; } = false;

    /// <summary>
    /// The visible transcript, holding user entries, assistant replies and short-lived processing
    /// placeholders. Apart from the placeholders it is also sent as conversation history with each
    /// query.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ChatMessage> _chatMessages = [];

    [ObservableProperty]
    private string _currentInput = string.Empty;

    /// <summary>
    /// True while a query is waiting for its answer, and SendMessageAsync ignores new input during
    /// that time, so only one request can be pending.
    /// </summary>
    [ObservableProperty]
    private bool _isProcessing = false;

    /// <summary>
    /// Set by the availability check in InitializeAsync and by status events, where Ready and
    /// Processing both count as available.
    /// </summary>
    [ObservableProperty]
    private bool _isServiceAvailable = false;

    [ObservableProperty]
    private string _statusMessage = "Initialisiere Plani...";

    [ObservableProperty]
    private ChatBotStatus _serviceStatus = ChatBotStatus.NotInitialized;

    /// <summary>
    /// The four selection ids make up the context sent with each query. UpdateContext overwrites
    /// all of them together, and a null clears that part of the context.
    /// </summary>
    [ObservableProperty]
    private int? _selectedStudentId;

    [ObservableProperty]
    private int? _selectedOfferingId;

    [ObservableProperty]
    private int? _selectedClassId;

    [ObservableProperty]
    private int? _selectedTeacherId;

    /// <summary>
    /// Names the screen the user is on. It goes into the query context, and UpdateContext keeps the
    /// old value when it is given none.
    /// </summary>
    [ObservableProperty]
    private string _currentView = "ChatBot";

    /// <summary>
    /// Filled once in the constructor from the model service's list, so its items are the same
    /// objects the service holds and their download flags can be read here.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<OllamaModel> _availableModels = [];

    [ObservableProperty]
    private OllamaModel? _selectedModel;

    /// <summary>
    /// Recomputed on every model status event as whether any entry in AvailableModels is still
    /// downloading.
    /// </summary>
    [ObservableProperty]
    private bool _isModelDownloading = false;

    [ObservableProperty]
    private ObservableCollection<SqlModel> _availableSqlModels = [];

    /// <summary>
    /// Changing this runs the generated OnSelectedSqlModelChanged hook, which passes the choice on
    /// to the SQL model service.
    /// </summary>
    [ObservableProperty]
    private SqlModel? _selectedSqlModel;

    /// <summary>
    /// Bestimmt ob der "Automatisch installieren" Button angezeigt werden soll
    /// </summary>
    public bool ShowAutoInstallButton => !IsRefreshing && (!IsServiceAvailable ||
                                          ServiceStatus == ChatBotStatus.Error ||
                                          ServiceStatus == ChatBotStatus.Unavailable);

    /// <summary>
    /// ShowAutoInstallButton is computed from this flag and other state, so it gets no change
    /// notification of its own. The handler in the constructor raises it when this flag changes,
    /// and the other places that affect it raise it by hand. While a refresh runs the button is
    /// hidden whatever the status.
    /// </summary>
    [ObservableProperty]
    private bool _isRefreshing = false;

    /// <summary>
    /// Konstruktor für ChatBotViewModel
    /// </summary>
    public ChatBotViewModel(
        IChatBotService chatBotService,
        IDataServiceProxy unitOfWork,
        IOllamaInstallationService installationService,
        IDataContextService dataContextService,
        IModelManagementService modelManagementService,
        ISqlModelService sqlModelService,
        ILogger<ChatBotViewModel> logger)
        : base(logger)
    {
        // Each dependency must be present. The handlers added just below are removed again in
        // Cleanup.
        _chatBotService = chatBotService ?? throw new ArgumentNullException(nameof(chatBotService));
        _dataServiceProxy = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _installationService = installationService ?? throw new ArgumentNullException(nameof(installationService));
        _dataContextService = dataContextService ?? throw new ArgumentNullException(nameof(dataContextService));
        _modelManagementService = modelManagementService ?? throw new ArgumentNullException(nameof(modelManagementService));
        _sqlModelService = sqlModelService ?? throw new ArgumentNullException(nameof(sqlModelService));

        // Subscribe to service status changes
        _chatBotService.StatusChanged += OnChatBotStatusChanged;
        _modelManagementService.SelectedModelChanged += OnSelectedModelChanged;
        _modelManagementService.ModelStatusChanged += OnModelStatusChanged;
        _sqlModelService.ModelChanged += OnSqlModelChanged;

        // Initialize available models
        foreach (var model in _modelManagementService.AvailableModels)
        {
            // Only references are copied here. Later changes to the service list do not reach this
            // collection, but state changes on the shared model objects do.
            AvailableModels.Add(model);
        }

        // Subscribe to property changes using PropertyChanged event
        PropertyChanged += (s, e) =>
        {
            // Routes a new SelectedModel to the model services and raises ShowAutoInstallButton
            // when IsRefreshing changes. This handler fires for programmatic assignments as well
            // as for UI selection.
            if (e.PropertyName == nameof(SelectedModel))
            {
                OnSelectedModelPropertyChanged(SelectedModel);
            }
            else if (e.PropertyName == nameof(IsRefreshing))
            {
                // Needed because ShowAutoInstallButton depends on IsRefreshing but has no backing
                // field that would raise the event itself.
                OnPropertyChanged(nameof(ShowAutoInstallButton));
            }
        };

        // Initialize with welcome message
        ChatMessages.Add(new ChatMessage
        {
            Message = "Hallo! Ich bin **Plani**, Ihr KI-Assistent für den Ganztagsplaner.\n\n" +
                     "⚠️ **Experimentelle Funktion**: Diese KI-Unterstützung befindet sich noch in der Entwicklung und wird kontinuierlich verbessert. Bitte prüfen Sie wichtige Informationen immer in den entsprechenden Bereichen der Anwendung.\n\n" +
                     "Ich helfe Ihnen gerne bei Fragen zu:\n" +
                     "• **Schülern** und deren Zuordnungen\n" +
                     "• **Angeboten** und Teilnehmern\n" +
                     "• **Lehrkräften** und Klassen\n" +
                     "• **Bus-Stationen** und Fahrschülern\n\n" +
                     "Wie kann ich Ihnen helfen?",
            IsUser = false,
            Timestamp = DateTime.Now
        });
    }

    /// <summary>
    /// Initialisiert den ChatBot-Service (einmalig beim Programmstart)
    /// </summary>
    public async Task InitializeAsync()
    {
        // A second call returns at once. A caller that wants a real re-check must first set
        // IsInitialized to false, as RefreshServiceAsync and AutoInstallAsync do.
        if (IsInitialized)
        {
            _logger.LogInformation("ℹ️ ChatBotViewModel bereits initialisiert - überspringe");
            return;
        }

        // The order matters. The chat service comes first, then the chat model state, then the SQL
        // model list, then the availability check. The selected chat model is handed to the chat
        // service last.
        try
        {
            _logger.LogInformation("🚀 Initialisiere ChatBotViewModel...");
            StatusMessage = "Initialisiere KI-Service...";

            // Initialisiere ChatBot-Service nur einmal beim ersten Laden
            _logger.LogInformation("📞 Rufe ChatBotService.InitializeAsync() auf...");
            // RefreshServiceAsync has already called this once before it resets the flag, so on
            // that path the chat service is initialized twice.
            await _chatBotService.InitializeAsync();

            // Initialisiere Modell-Management
            _logger.LogInformation("🔧 Initialisiere Modell-Management...");
            // The model status is refreshed before the saved selection is loaded. The assignment
            // after this sets SelectedModel to the same object the service holds, so
            // OnSelectedModelPropertyChanged sees them equal and does not save or switch again.
            await _modelManagementService.RefreshModelStatusAsync();
            await _modelManagementService.LoadSelectedModelAsync();

            // Synchronisiere ausgewähltes Modell mit UI
            SelectedModel = _modelManagementService.SelectedModel;

            // Initialisiere SQL-Modell-Management
            _logger.LogInformation("🎯 Initialisiere SQL-Modell-Management...");
            // The SQL list has to be loaded first, because the validation step picks its default
            // from AvailableSqlModels.
            await RefreshSqlModelsAsync();
            await ValidateAndSetSqlModelAsync();

            // Prüfe Verfügbarkeit
            _logger.LogInformation("🔍 Prüfe Service-Verfügbarkeit...");
            // Only this check decides which branch follows. Status events that arrive during the
            // earlier awaits may already have set IsServiceAvailable differently.
            IsServiceAvailable = await _chatBotService.IsAvailableAsync();
            _logger.LogInformation("📊 Service verfügbar: {IsAvailable}", IsServiceAvailable);

            // UI benachrichtigen
            OnPropertyChanged(nameof(ShowAutoInstallButton));

            // When the service is reachable the status line alone reports it. Otherwise the
            // installation status decides which hint goes into the chat.
            if (IsServiceAvailable)
            {
                StatusMessage = "Plani bereit";
                _logger.LogInformation("✅ ChatBotViewModel erfolgreich initialisiert - Plani bereit");
            }
            else
            {
                StatusMessage = "Plani nicht verfügbar - Automatische Installation verfügbar";
                _logger.LogWarning("⚠️ ChatBotViewModel initialisiert, aber Service nicht verfügbar");

                // Prüfe spezifische Probleme
                var status = await _installationService.GetInstallationStatusAsync();
                // The checks run in a fixed order: not installed, then not running, then model
                // missing. Only the first failing one produces a message, so a missing model is
                // reported only once the runtime is installed and running.
                if (!status.OllamaInstalled)
                {
                    ChatMessages.Add(new ChatMessage
                    {
                        Message = "⚠️ Plani benötigt eine einmalige Installation der KI-Komponenten.\n\n" +
                                 "🚀 Klicken Sie auf 'Installieren' für eine vollautomatische Einrichtung.\n\n" +
                                 "✅ Alles läuft lokal - Ihre Daten bleiben sicher!",
                        IsUser = false,
                        Timestamp = DateTime.Now
                    });
                }
                else if (!status.OllamaRunning)
                {
                    // This placeholder stays in the transcript. It is not removed after the start
                    // attempt.
                    ChatMessages.Add(new ChatMessage
                    {
                        Message = "🔄 Starte Plani...",
                        IsUser = false,
                        Timestamp = DateTime.Now
                    });

                    // Versuche Ollama zu starten
                    var started = await _installationService.StartOllamaAsync();
                    // A successful start triggers a complete new initialization after a two-second
                    // pause. IsInitialized is still false at this point, so the nested call runs
                    // the whole sequence. This outer call then goes on to set the model and the
                    // flag again.
                    if (started)
                    {
                        // Erneuter Verfügbarkeitscheck
                        await Task.Delay(2000);
                        // If the nested check again finds the service not running, it tries
                        // another start. The recursion stops once a start fails or the status
                        // shows something else.
                        await InitializeAsync();
                    }
                    else
                    {
                        ChatMessages.Add(new ChatMessage
                        {
                            Message = "❌ Konnte Plani nicht starten. Bitte versuchen Sie 'Installieren'.",
                            IsUser = false,
                            Timestamp = DateTime.Now
                        });
                    }
                }
                else if (!status.ModelAvailable)
                {
                    ChatMessages.Add(new ChatMessage
                    {
                        Message = "📦 Das KI-Modell ist noch nicht installiert.\n\n" +
                                 "🚀 Klicken Sie auf 'Installieren', um das deutsche Sprachmodell (ca. 1 GB) herunterzuladen.\n\n" +
                                 "✅ Die Installation erfolgt vollautomatisch!",
                        IsUser = false,
                        Timestamp = DateTime.Now
                    });
                }
            }

            // Setze initial ausgewähltes Modell im ChatBot-Service
            if (SelectedModel != null && _chatBotService != null)
            {
                _logger.LogInformation("🔄 Setze initial ausgewähltes Modell im ChatBot-Service: {ModelName}", SelectedModel.Name);
                await _chatBotService.SetModelAsync(SelectedModel.Name);
            }

            // Reached after both the available and the unavailable branch, so a finished setup
            // attempt is never repeated without an explicit reset.
            IsInitialized = true;

            _logger.LogInformation("✅ ChatBotViewModel Initialisierung abgeschlossen");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei der Initialisierung des ChatBot ViewModels");
            StatusMessage = "Fehler bei der Initialisierung";
            IsServiceAvailable = false;
            // Setting the flag here stops every later automatic call from retrying after an
            // exception. Only the refresh and install commands retry.
            IsInitialized = true; // Auch bei Fehlern als initialisiert markieren
        }
    }

    /// <summary>
    /// Sendet eine Nachricht an den ChatBot
    /// </summary>
    [RelayCommand]
    private async Task SendMessageAsync()
    {
        // Input that is empty or only whitespace is ignored, and so is input while a query is
        // pending or the service is down. In each of these cases the text stays in the input box.
        if (string.IsNullOrWhiteSpace(CurrentInput) || IsProcessing || !IsServiceAvailable)
            return;

        // The input box is cleared before the first await. For example, "  Wie viele Schüler?  "
        // is sent as "Wie viele Schüler?".
        var userMessage = CurrentInput.Trim();
        CurrentInput = string.Empty;

        // Add user message
        var userChatMessage = new ChatMessage
        {
            Message = userMessage,
            IsUser = true,
            Timestamp = DateTime.Now
        };
        // The user message goes in before the query is built, so the history passed below already
        // ends with it.
        ChatMessages.Add(userChatMessage);

        // Add processing indicator
        var processingMessage = new ChatMessage
        {
            Message = "Verarbeite Ihre Anfrage...",
            IsUser = false,
            IsProcessing = true,
            Timestamp = DateTime.Now
        };
        // The placeholder is kept in a local variable so that exactly this instance can be removed
        // again, whether the call succeeds or fails.
        ChatMessages.Add(processingMessage);

        // Set after both messages are added. The finally block clears it on every path.
        IsProcessing = true;

        try
        {
            // Erstelle Kontext für die Anfrage
            var context = CreateCurrentContext();

            _logger.LogDebug("🔍 Chat-Kontext: View={CurrentView}, Student={StudentId}, Offering={OfferingId}, Class={ClassId}, Teacher={TeacherId}",
                context.CurrentView, context.SelectedStudentId, context.SelectedOfferingId,
                context.SelectedClassId, context.SelectedTeacherId);

            _logger.LogInformation("📤 Sende Anfrage an Plani: {UserMessage}", userMessage);

            // Log context data before processing
            _logger.LogInformation("🔍 Versuche Kontext-Daten zu laden...");

            try
            {
                // This call is used only to log the full context text. Its result is not passed
                // on, and a failure here is logged without stopping the query.
                var contextData = await _dataContextService.GetContextualDataAsync(context);
                _logger.LogInformation("📋 Vollständiger Kontext an Plani:\n{ContextData}", contextData);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ FEHLER beim Laden der Kontext-Daten für Logging");
                // Don't throw here, continue with processing
            }

            // Process query with context and conversation history
            var conversationHistory = ChatMessages.Where(m => !m.IsProcessing).ToList();
            // Entries flagged IsProcessing are dropped from the history. Right after the welcome
            // text and one question, for example, the history holds those two messages but not the
            // placeholder.
            var response = await _chatBotService.ProcessQueryAsync(userMessage, context, conversationHistory);

            _logger.LogInformation("📥 Plani Antwort erhalten: {Response}", response);

            // Remove processing indicator and add real response
            ChatMessages.Remove(processingMessage);
            // The reply is added only after the placeholder is gone, so the transcript never shows
            // both at once.
            ChatMessages.Add(new ChatMessage
            {
                Message = response,
                IsUser = false,
                Timestamp = DateTime.Now
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Fehler bei der Verarbeitung der Chat-Nachricht für Anfrage: {UserMessage}", userMessage);

            // Remove processing indicator and add error message
            ChatMessages.Remove(processingMessage);
            // The exception text is shown to the user as an assistant message in place of a reply.
            var errorMessage = $"❌ Fehler bei der Verarbeitung: {ex.Message}";
            _logger.LogInformation("📥 Fehler-Antwort an Benutzer: {ErrorMessage}", errorMessage);
            ChatMessages.Add(new ChatMessage
            {
                Message = errorMessage,
                IsUser = false,
                Timestamp = DateTime.Now
            });
        }
        finally
        {
            // Clearing the flag in finally allows new sends after both success and failure.
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Löscht alle Chat-Nachrichten
    /// </summary>
    [RelayCommand]
    private void ClearChat()
    {
        _logger.LogInformation("🗑️ Chat wird geleert - {MessageCount} Nachrichten entfernt", ChatMessages.Count);

        // Everything is removed, the welcome text included, and only a short greeting replaces it.
        // Later queries therefore start with a history of just that greeting plus the new
        // question.
        ChatMessages.Clear();

        // Add welcome message again
        ChatMessages.Add(new ChatMessage
        {
            Message = "Chat wurde geleert. Wie kann ich Ihnen helfen?",
            IsUser = false,
            Timestamp = DateTime.Now
        });

        _logger.LogInformation("✅ Chat geleert und Begrüßungsnachricht hinzugefügt");
    }

    /// <summary>
    /// Aktualisiert den Service-Status
    /// </summary>
    [RelayCommand]
    private async Task RefreshServiceAsync()
    {
        try
        {
            _logger.LogInformation("🔄 Manueller Refresh gestartet...");
            // While this flag is true, ShowAutoInstallButton is false, so the install button
            // cannot be pressed during the refresh.
            IsRefreshing = true;
            StatusMessage = "Aktualisiere...";

            // Force refresh
            await _chatBotService.InitializeAsync();
            // Without this reset, InitializeAsync would return at once and nothing would be
            // checked again.
            IsInitialized = false;
            // InitializeAsync catches its own errors, so the catch below mostly covers failures
            // from the first chat service call.
            await InitializeAsync();

            _logger.LogInformation("✅ Manueller Refresh abgeschlossen: Status={Status}, Available={Available}",
                StatusMessage, IsServiceAvailable);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Fehler beim manuellen Refresh");
            StatusMessage = "Fehler beim Aktualisieren";
            IsServiceAvailable = false;
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Automatische Installation mit Fortschrittsanzeige
    /// </summary>
    [RelayCommand]
    private async Task AutoInstallAsync()
    {
        try
        {
            // The setup dialog blocks until it closes. Only a result of true counts as success,
            // and any other result, including no result, is treated as cancelled.
            var result = GTP.DialogWindows.PlaniSetupDialog.ShowSetupDialog();

            // After a successful setup the chat waits two seconds, resets the flag and runs the
            // full initialization again, so availability and model state are read anew.
            if (result == true)
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = "🎉 Installation erfolgreich! Plani wird gestartet...",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });

                await Task.Delay(2000);
                // The reset is needed because the earlier failed initialization already set
                // IsInitialized.
                IsInitialized = false;
                await InitializeAsync(); // Reinitialisiert und prüft erneut die Verfügbarkeit
            }
            else
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = "ℹ️ Installation wurde abgebrochen. Sie können sie jederzeit über den 'Automatisch installieren' Button wiederholen.",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei der automatischen Installation");
            ChatMessages.Add(new ChatMessage
            {
                Message = $"❌ Fehler bei der Installation: {ex.Message}",
                IsUser = false,
                Timestamp = DateTime.Now
            });
        }
    }

    /// <summary>
    /// Aktualisiert den Kontext basierend auf der aktuellen Auswahl
    /// </summary>
    public void UpdateContext(int? studentId = null, int? offeringId = null, int? classId = null, int? teacherId = null, string? currentView = null)
    {
        _logger.LogDebug("🔄 Kontext-Update: Student={StudentId}, Offering={OfferingId}, Class={ClassId}, Teacher={TeacherId}, View={CurrentView}",
            studentId, offeringId, classId, teacherId, currentView);

        // All four ids are overwritten, including with null, so any id the caller leaves out
        // clears that part of the context.
        SelectedStudentId = studentId;
        SelectedOfferingId = offeringId;
        SelectedClassId = classId;
        SelectedTeacherId = teacherId;

        // An empty or missing view name keeps the current CurrentView.
        if (!string.IsNullOrEmpty(currentView))
        {
            CurrentView = currentView;
        }

        // Benachrichtige über Kontext-Änderung
        if (studentId.HasValue || offeringId.HasValue || classId.HasValue || teacherId.HasValue)
        {
            // A notice is added to the chat only when at least one id is set. A call that clears
            // all ids changes the context without any message.
            var contextDescription = GetContextDescription();
            if (!string.IsNullOrEmpty(contextDescription))
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = $"ℹ️ Kontext aktualisiert: {contextDescription}",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });
            }
        }
    }

    /// <summary>
    /// Erstellt den aktuellen Kontext
    /// </summary>
    private ChatContext CreateCurrentContext()
    {
        // Takes a snapshot of the current selection for one query. The timestamp is taken when the
        // snapshot is made.
        return new ChatContext
        {
            SelectedStudentId = SelectedStudentId,
            SelectedOfferingId = SelectedOfferingId,
            SelectedClassId = SelectedClassId,
            SelectedTeacherId = SelectedTeacherId,
            CurrentView = CurrentView,
            Timestamp = DateTime.Now
        };
    }

    /// <summary>
    /// Gibt eine Beschreibung des aktuellen Kontexts zurück
    /// </summary>
    private string GetContextDescription()
    {
        // Builds one label per id that has a value, in a fixed order. With a student and a class
        // selected the result is "Schüler ausgewählt, Klasse ausgewählt", and with none selected
        // it is an empty string.
        var contextParts = new List<string>();

        if (SelectedStudentId.HasValue)
            contextParts.Add("Schüler ausgewählt");
        if (SelectedOfferingId.HasValue)
            contextParts.Add("Angebot ausgewählt");
        if (SelectedClassId.HasValue)
            contextParts.Add("Klasse ausgewählt");
        if (SelectedTeacherId.HasValue)
            contextParts.Add("Lehrkraft ausgewählt");

        return string.Join(", ", contextParts);
    }

    /// <summary>
    /// Behandelt Status-Änderungen des ChatBot-Services
    /// </summary>
    private void OnChatBotStatusChanged(object? sender, ChatBotStatusChangedEventArgs e)
    {
        _logger.LogInformation("🔄 ChatBot Status geändert: {OldStatus} → {NewStatus}", e.OldStatus, e.NewStatus);

        // The event may come from a worker thread, so bound properties and the collection are only
        // changed on the dispatcher. Invoke waits until the update has run.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            ServiceStatus = e.NewStatus;
            // Processing counts as available, so the chat stays usable while a query is running.
            IsServiceAvailable = e.NewStatus == ChatBotStatus.Ready || e.NewStatus == ChatBotStatus.Processing;

            _logger.LogInformation("📊 UI aktualisiert: ServiceStatus={ServiceStatus}, IsServiceAvailable={IsServiceAvailable}",
                ServiceStatus, IsServiceAvailable);

            OnPropertyChanged(nameof(ShowAutoInstallButton));

            // For Error the shown text uses the event's message first, then the exception's
            // message, and falls back to a fixed text when both are missing.
            StatusMessage = e.NewStatus switch
            {
                ChatBotStatus.NotInitialized => "Nicht initialisiert",
                ChatBotStatus.Initializing => "Initialisiere...",
                ChatBotStatus.Ready => "Bereit",
                ChatBotStatus.Processing => "Verarbeite Anfrage...",
                ChatBotStatus.Unavailable => "Nicht verfügbar - Ollama läuft nicht",
                ChatBotStatus.Error => $"Fehler: {e.Message ?? e.Exception?.Message ?? "Unbekannter Fehler"}",
                _ => "Unbekannter Status"
            };

            // Zeige Status-Änderung im Chat
            if (e.NewStatus == ChatBotStatus.Ready && e.OldStatus != ChatBotStatus.Processing)
            {
                // A return to Ready right after Processing is only the end of a query and adds no
                // chat message. Any other change to Ready announces that the assistant is
                // available.
                ChatMessages.Add(new ChatMessage
                {
                    Message = "✅ Plani ist jetzt verfügbar!",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });
            }
            else if (e.NewStatus == ChatBotStatus.Unavailable)
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = "⚠️ Plani ist nicht mehr verfügbar. Bitte prüfen Sie die Ollama-Verbindung.",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });
            }
        });
    }

    /// <summary>
    /// Cleanup-Methode
    /// </summary>
    public void Cleanup()
    {
        // Removes every handler the constructor added. After this the view model no longer reacts
        // to service events.
        if (_chatBotService != null)
        {
            _chatBotService.StatusChanged -= OnChatBotStatusChanged;
        }

        if (_modelManagementService != null)
        {
            _modelManagementService.SelectedModelChanged -= OnSelectedModelChanged;
            _modelManagementService.ModelStatusChanged -= OnModelStatusChanged;
        }

        if (_sqlModelService != null)
        {
            _sqlModelService.ModelChanged -= OnSqlModelChanged;
        }
    }

    /// <summary>
    /// Behandelt Änderungen am SQL-Modell
    /// </summary>
    private void OnSqlModelChanged(object? sender, string modelName)
    {
        _logger.LogDebug("🎯 SQL-Modell geändert: {ModelName}", modelName);

        // Switches to the UI thread before it reads or changes the bound SQL list and selection.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Finde das entsprechende SqlModel und aktualisiere UI
            var sqlModel = AvailableSqlModels.FirstOrDefault(m => m.Name == modelName);
            // The model is matched by name against the loaded list. A name that is not in the
            // list, or a model already selected, leaves the selection as it is. Any change here
            // also runs OnSelectedSqlModelChanged, which passes the name back to the SQL model
            // service.
            if (sqlModel != null && SelectedSqlModel != sqlModel)
            {
                SelectedSqlModel = sqlModel;
                _logger.LogInformation("✅ SQL-Modell in UI aktualisiert: {ModelName}", modelName);
            }
        });
    }

    /// <summary>
    /// Behandelt Änderungen am ausgewählten Modell
    /// </summary>
    private void OnSelectedModelChanged(object? sender, OllamaModel? model)
    {
        // Copies the service's choice into the bound property on the UI thread. The property
        // handler then finds the service already holding this model and does not save again.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // A null model is passed through as well, and this clears the selection in the UI.
            SelectedModel = model;
            _logger.LogInformation("🔄 Modell-Auswahl geändert: {ModelName}", model?.Name ?? "None");
        });
    }

    /// <summary>
    /// Behandelt Änderungen am Modell-Status
    /// </summary>
    private void OnModelStatusChanged(object? sender, OllamaModel model)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // The changed model itself is only logged. The download flag is recomputed over the
            // whole list, so it stays true while any model is still downloading.
            _logger.LogDebug("📊 Modell-Status geändert: {ModelName} - Installiert: {IsInstalled}, Download: {IsDownloading}",
                model.Name, model.IsInstalled, model.IsDownloading);

            // Update UI state
            IsModelDownloading = AvailableModels.Any(m => m.IsDownloading);
        });
    }

    /// <summary>
    /// Lädt ein spezifisches Modell herunter
    /// </summary>
    [RelayCommand]
    private async Task DownloadModelAsync(OllamaModel model)
    {
        // Nothing happens for a missing model, one already installed or one already being
        // downloaded, so pressing the button twice does not start a second download.
        if (model == null || model.IsInstalled || model.IsDownloading)
            return;

        try
        {
            _logger.LogInformation("📥 Starte Modell-Download: {ModelName}", model.Name);

            ChatMessages.Add(new ChatMessage
            {
                Message = $"📥 Lade Modell **{model.DisplayName}** herunter... Dies kann einige Minuten dauern.",
                IsUser = false,
                Timestamp = DateTime.Now
            });

            // Progress reports are accepted but nothing is done with them here. The model's own
            // IsDownloading flag and the status event update the UI instead.
            var progress = new Progress<InstallationProgress>(p =>
            {
            });

            // A result of false means a plain failure with a retry hint, while exceptions are
            // caught below and shown with their text.
            var success = await _modelManagementService.DownloadModelAsync(model, progress);

            if (success)
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = $"✅ Modell **{model.DisplayName}** erfolgreich heruntergeladen!",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });

                // Setze das neue Modell als aktiv
                _modelManagementService.SelectedModel = model;
                // A successful download makes the new model the active one in three steps: set it
                // in the model service, save that choice, then switch the chat service to it.
                await _modelManagementService.SaveSelectedModelAsync();
                await _chatBotService.SetModelAsync(model.Name);
            }
            else
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = $"❌ Fehler beim Herunterladen von Modell **{model.DisplayName}**. Bitte versuchen Sie es erneut.",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Fehler beim Modell-Download: {ModelName}", model.Name);

            ChatMessages.Add(new ChatMessage
            {
                Message = $"❌ Unerwarteter Fehler beim Herunterladen von **{model.DisplayName}**: {ex.Message}",
                IsUser = false,
                Timestamp = DateTime.Now
            });
        }
    }

    /// <summary>
    /// Aktualisiert die Modell-Verfügbarkeit
    /// </summary>
    [RelayCommand]
    private async Task RefreshModelsAsync()
    {
        try
        {
            _logger.LogInformation("🔄 Aktualisiere Modell-Status...");

            // Same refresh order as in InitializeAsync, but without the availability check and
            // without SQL model validation. AvailableModels is not refilled here.
            await _modelManagementService.RefreshModelStatusAsync();
            await _modelManagementService.LoadSelectedModelAsync();

            // Synchronisiere ausgewähltes Modell mit UI
            SelectedModel = _modelManagementService.SelectedModel;

            // Auch SQL-Modelle aktualisieren
            await RefreshSqlModelsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Fehler beim Aktualisieren der Modelle");
        }
    }

    /// <summary>
    /// Aktualisiert die SQL-Modell-Verfügbarkeit
    /// </summary>
    private async Task RefreshSqlModelsAsync()
    {
        try
        {
            _logger.LogDebug("🎯 Lade verfügbare SQL-Modelle...");

            // The list is fetched before anything is cleared, so a failed fetch leaves the old
            // entries in place.
            var availableSqlModels = await _sqlModelService.GetAvailableModelsAsync();

            // The collection is emptied and refilled rather than replaced, so bindings to the same
            // collection instance stay valid.
            AvailableSqlModels.Clear();
            foreach (var model in availableSqlModels)
            {
                AvailableSqlModels.Add(model);
            }

            _logger.LogDebug("📊 {Count} SQL-Modelle geladen", availableSqlModels.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ Fehler beim Laden der SQL-Modelle: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Lädt ein SQL-Modell herunter
    /// </summary>
    [RelayCommand]
    private async Task DownloadSqlModelAsync(SqlModel model)
    {
        if (model == null)
            return;

        try
        {
            _logger.LogInformation("⬇️ Starte Download von SQL-Modell: {ModelName}", model.Name);

            // Progress<T> runs this callback on the context it was created on, here the calling UI
            // thread. At 42 percent the model is still flagged as downloading, and at 100 percent
            // the flag is cleared.
            var progress = new Progress<InstallationProgress>(p =>
            {
                model.DownloadProgress = p.ProgressPercentage;
                model.IsDownloading = p.ProgressPercentage < 100;
            });

            var success = await _sqlModelService.DownloadModelAsync(model.Name, progress);

            if (success)
            {
                _logger.LogInformation("✅ SQL-Modell erfolgreich heruntergeladen: {ModelName}", model.Name);
                // On success the flags are set directly instead of waiting for a final progress
                // report. Selecting the model afterwards also hands it to the SQL model service
                // through the change hook.
                model.IsInstalled = true;
                model.IsDownloading = false;

                // Setze als ausgewähltes Modell
                SelectedSqlModel = model;
            }
            else
            {
                _logger.LogError("❌ SQL-Modell Download fehlgeschlagen: {ModelName}", model.Name);
                model.IsDownloading = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Fehler beim Download von SQL-Modell: {ModelName}", model.Name);
            model.IsDownloading = false;
        }
    }

    /// <summary>
    /// Helper method to handle selected model property change
    /// </summary>
    private void OnSelectedModelPropertyChanged(OllamaModel? value)
    {
        // The model service is updated only when the UI holds a model different from the
        // service's. Because of this, values copied from the service do not trigger another save
        // and switch.
        if (value != null && _modelManagementService.SelectedModel != value)
        {
            // The service choice is set at once, while saving and switching the chat model run on
            // a background task so the UI thread does not wait for them.
            _modelManagementService.SelectedModel = value;
            // Save selection in background
            _ = Task.Run(async () =>
            {
                // The chat model is switched only after the choice has been saved. If either step
                // fails, the error appears in the chat.
                try
                {
                    await _modelManagementService.SaveSelectedModelAsync();

                    // Update chat service with new model
                    if (_chatBotService != null)
                    {
                        _logger.LogInformation("🔄 Benutzer hat Modell gewechselt - setze im ChatBot-Service: {ModelName}", value.Name);
                        await _chatBotService.SetModelAsync(value.Name);
                        _logger.LogInformation("✅ Chat-Modell erfolgreich gewechselt zu: {ModelName}", value.Name);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Fehler beim Wechseln des Chat-Modells: {ModelName}", value.Name);
                    // The handler runs on a worker thread, so the error message is added through
                    // the dispatcher.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        ChatMessages.Add(new ChatMessage
                        {
                            Message = $"❌ Fehler beim Wechseln des Modells **{value.DisplayName}**: {ex.Message}",
                            IsUser = false,
                            Timestamp = DateTime.Now
                        });
                    });
                }
            });
        }
    }

    /// <summary>
    /// Setzt das ausgewählte SQL-Modell im SqlModelService
    /// </summary>
    partial void OnSelectedSqlModelChanged(SqlModel? value)
    {
        _logger.LogDebug("🔍 OnSelectedSqlModelChanged aufgerufen: {ModelName}", value?.Name ?? "null");

        // A null selection is only logged and is not sent to the service.
        if (value == null) return;

        _logger.LogInformation("🎯 SQL-Modell ausgewählt: {ModelName}", value.Name);

        // Setzen des Modells im SqlModelService für TextToSqlService
        Task.Run(async () =>
        {
            // The call is started without awaiting it, so the selection returns at once. Failures
            // are only logged and do not change the UI selection.
            try
            {
                await _sqlModelService.SetModelAsync(value.Name);
                _logger.LogInformation("✅ SQL-Modell erfolgreich gewechselt zu: {ModelName}", value.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Fehler beim Setzen des SQL-Modells: {ModelName}", value.Name);
            }
        });
    }

    /// <summary>
    /// Validiert das aktuelle SQL-Modell und setzt ein Standard-Modell falls nötig
    /// </summary>
    private async Task ValidateAndSetSqlModelAsync()
    {
        try
        {
            var currentSqlModel = SelectedSqlModel;
            // Only these two names count as valid SQL models. Any other current choice, or no
            // choice at all, is replaced by a default.
            var validModels = new[] { "sqlcoder:7b", "duckdb-nsql:7b" };

            // Prüfe ob aktuelles Modell ungültig ist
            if (currentSqlModel == null || !validModels.Contains(currentSqlModel.Name))
            {
                // Defaults are tried from most to least preferred: the first installed name, the
                // second installed name, the first name at all, the second name at all, any
                // installed model, and finally the first entry. If only the second name is
                // installed, for example, it is chosen over a listed but uninstalled first name.
                _logger.LogWarning("⚠️ Ungültiges oder fehlendes SQL-Modell: {CurrentModel}", currentSqlModel?.Name ?? "null");

                // Suche bevorzugtes Modell in AvailableSqlModels
                var defaultSqlModel = AvailableSqlModels.FirstOrDefault(m => m.Name == "sqlcoder:7b" && m.IsInstalled)
                                   ?? AvailableSqlModels.FirstOrDefault(m => m.Name == "duckdb-nsql:7b" && m.IsInstalled)
                                   ?? AvailableSqlModels.FirstOrDefault(m => m.Name == "sqlcoder:7b")
                                   ?? AvailableSqlModels.FirstOrDefault(m => m.Name == "duckdb-nsql:7b")
                                   ?? AvailableSqlModels.FirstOrDefault(m => m.IsInstalled)
                                   ?? AvailableSqlModels.FirstOrDefault();

                // Setting SelectedSqlModel also runs the change hook, which passes the name on in
                // the background, so together with the awaited call below the service receives the
                // name twice. An empty list leaves nothing selected and only logs an error.
                if (defaultSqlModel != null)
                {
                    SelectedSqlModel = defaultSqlModel;
                    await _sqlModelService.SetModelAsync(defaultSqlModel.Name);
                    _logger.LogInformation("✅ SQL-Modell korrigiert und gesetzt: {ModelName}", defaultSqlModel.Name);
                }
                else
                {
                    _logger.LogError("❌ Kein gültiges SQL-Modell verfügbar!");
                }
            }
            else
            {
                // Finde entsprechendes SqlModel-Objekt in AvailableSqlModels
                var sqlModel = AvailableSqlModels.FirstOrDefault(m => m.Name == currentSqlModel.Name);
                // A valid choice is swapped for the list entry of the same name, matched by name
                // rather than by object, so the selection points at an item that is in the list.
                if (sqlModel != null && SelectedSqlModel != sqlModel)
                {
                    SelectedSqlModel = sqlModel;
                    _logger.LogInformation("🔄 UI SQL-Modell synchronisiert: {ModelName}", sqlModel.Name);
                }

                // The service is given the validated name even if it already holds it, so the SQL
                // model service and the UI agree after initialization.
                await _sqlModelService.SetModelAsync(currentSqlModel.Name);
                _logger.LogInformation("✅ SQL-Modell validiert: {ModelName}", currentSqlModel.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Fehler bei SQL-Modell-Validierung");
        }
    }
}
