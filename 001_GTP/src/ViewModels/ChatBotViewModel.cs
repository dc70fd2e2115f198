/*
 * Runs the Plani chat panel. It keeps the message list, sends each question to the chat service
 * together with the earlier messages and a snapshot of the current selection, and streams the
 * reply into a placeholder message. It also prepares the model runtime: InitializeAsync has to
 * finish before sending works, because SendMessageAsync needs IsServiceAvailable, which is set
 * either by that method or by the service's status events. Model selection flows both ways:
 * service events write SelectedModel on the UI thread, and a changed SelectedModel is saved and
 * passed on to the chat service. The _isInitializing and _suppressStatusChatMessages flags are
 * shared by InitializeAsync and the status handler. Cleanup detaches the service events.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using GTP.Services.AI;
using GTP.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel fuer das ChatBot-Panel (Plani-Panel)
/// </summary>
public partial class ChatBotViewModel : ViewModelBase
{
    /// <summary>
    /// The three services are required; the constructor rejects null and subscribes to events on
    /// the chat service and the model management service.
    /// </summary>
    private readonly IChatBotService _chatBotService;
    private readonly IOllamaInstallationService _installationService;
    private readonly IModelManagementService _modelManagementService;
    
    /// <summary>
    /// Gibt an, ob gerade eine Initialisierung läuft
    /// </summary>
    private bool _isInitializing;
    
    /// <summary>
    /// Unterdrückt Status-Nachrichten im Chat während der Initialisierung
    /// </summary>
    private bool _suppressStatusChatMessages;
    
    /// <summary>
    /// Gibt an, ob das ViewModel bereits initialisiert wurde
    /// </summary>
    public bool IsInitialized { get; private set; } = false;
    
    /// <summary>
    /// Chat-Nachrichten
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ChatMessage> _chatMessages = new();
    
    /// <summary>
    /// Aktuelle Benutzereingabe
    /// </summary>
    [ObservableProperty]
    private string _currentInput = string.Empty;
    
    /// <summary>
    /// Gibt an, ob gerade eine Anfrage verarbeitet wird
    /// </summary>
    [ObservableProperty]
    private bool _isProcessing;
    
    /// <summary>
    /// Gibt an, ob der ChatBot-Service verfügbar ist
    /// </summary>
    [ObservableProperty]
    private bool _isServiceAvailable;
    
    /// <summary>
    /// Status-Meldung für den Benutzer
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Initialisiere Plani...";
    
    /// <summary>
    /// Aktueller ChatBot-Status
    /// </summary>
    [ObservableProperty]
    private ChatBotStatus _serviceStatus;

    /// <summary>
    /// Begrüßungstext für neue und geleerte Sessions (keine LLM-Antwort).
    /// </summary>
    private const string WelcomeMessage =
        "Hallo, ich bin Plani.\n"
        + "Ich beantworte Fragen zur Bedienung der Anwendung (z. B. \"Wie melde ich ein Kind im Ganztag an?\") "
        + "und zu Ihren Daten (z. B. \"Wie viele Kinder sind im Angebot Draußenspiele?\").\n"
        + "Bitte prüfen Sie wichtige Angaben immer in den Listen der Anwendung – Plani kann sich irren.";
    
    /// <summary>
    /// ID des aktuell ausgewaehlten Students (fuer Kontext)
    /// </summary>
    [ObservableProperty]
    private int? _selectedStudentId;
    
    /// <summary>
    /// ID des aktuell ausgewaehlten Angebots (fuer Kontext)
    /// </summary>
    [ObservableProperty]
    private int? _selectedOfferingId;
    
    /// <summary>
    /// ID der aktuell ausgewaehlten Klasse (fuer Kontext)
    /// </summary>
    [ObservableProperty]
    private int? _selectedClassId;
    
    /// <summary>
    /// ID der aktuell ausgewaehlten Lehrkraft (fuer Kontext)
    /// </summary>
    [ObservableProperty]
    private int? _selectedTeacherId;
    
    /// <summary>
    /// Aktuelle Ansicht (fuer Kontext)
    /// </summary>
    [ObservableProperty]
    private string _currentView = "ChatBot";
    
    /// <summary>
    /// Verfügbare Modelle mit Status-Informationen
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<OllamaModel> _availableModels = new();
    
    /// <summary>
    /// Aktuell ausgewähltes Modell
    /// </summary>
    [ObservableProperty]
    private OllamaModel? _selectedModel;
    
    /// <summary>
    /// Gibt an, ob gerade ein Modell heruntergeladen wird
    /// </summary>
    [ObservableProperty]
    private bool _isModelDownloading;
    
    /// <summary>
    /// Gibt an, ob gerade der Service-Status aktualisiert wird
    /// </summary>
    [ObservableProperty]
    private bool _isRefreshing;
    
    /// <summary>
    /// Gibt an, ob der Auto-Install-Button angezeigt werden sollte
    /// </summary>
    public bool ShowAutoInstallButton => !IsRefreshing && (!IsServiceAvailable || ServiceStatus == ChatBotStatus.Error || ServiceStatus == ChatBotStatus.Unavailable);
    
    /// <summary>
    /// Subscribes to service events first. The services then hold a reference to this instance
    /// until Cleanup removes the handlers.
    /// </summary>
    public ChatBotViewModel(
        IChatBotService chatBotService,
        IOllamaInstallationService installationService,
        IModelManagementService modelManagementService,
        ILogger<ChatBotViewModel> logger) : base(logger)
    {
        _chatBotService = chatBotService ?? throw new ArgumentNullException(nameof(chatBotService));
        _installationService = installationService ?? throw new ArgumentNullException(nameof(installationService));
        _modelManagementService = modelManagementService ?? throw new ArgumentNullException(nameof(modelManagementService));

        // Event-Handler registrieren
        _chatBotService.StatusChanged += OnChatBotStatusChanged;
        // Both model handlers use Application.Current.Dispatcher without a null check, unlike the
        // status handler.
        _modelManagementService.SelectedModelChanged += OnSelectedModelChanged;
        _modelManagementService.ModelStatusChanged += OnModelStatusChanged;
        
        // Lade verfuegbare Modelle
        foreach (var model in _modelManagementService.AvailableModels)
        {
            // Takes a one-time copy of the service's model list. No other code here adds to
            // AvailableModels, so models the service lists later do not show up in this
            // collection.
            AvailableModels.Add(model);
        }
        
        // Event-Handler für Modell-Auswahl-Änderungen
        PropertyChanged += (s, e) =>
        {
            // Every assignment to SelectedModel passes through here, whether it comes from data
            // binding, InitializeAsync, RefreshModelsAsync or OnSelectedModelChanged. The
            // comparison in OnSelectedModelPropertyChanged stops a value that came from the
            // service from being written back to it.
            if (e.PropertyName == nameof(SelectedModel))
            {
                OnSelectedModelPropertyChanged(SelectedModel);
            }
            else if (e.PropertyName == nameof(IsRefreshing))
            {
                // ShowAutoInstallButton is computed and has no backing field, so its change must
                // be raised by hand. This covers IsRefreshing; changes to availability and status
                // raise it explicitly where they happen.
                OnPropertyChanged(nameof(ShowAutoInstallButton));
            }
        };

        // Begrüßungsnachricht hinzufügen
        ChatMessages.Add(new ChatMessage
        {
            Message = WelcomeMessage,
            IsUser = false,
            Timestamp = DateTime.Now,
            IsMarkdown = false
        });
    }
    
    /// <summary>
    /// Initialisiert das ViewModel
    /// </summary>
    /// <param name="force">Erzwinge Re-Initialisierung auch wenn bereits initialisiert</param>
    public async Task InitializeAsync(bool force = false)
    {
        // Prüfe ob bereits eine Initialisierung läuft
        if (_isInitializing)
        {
            // A second call during an ongoing initialization returns at once without waiting for
            // it. A caller's await can therefore finish before initialization is done.
            _logger.LogInformation("ℹ️ ChatBotViewModel wird bereits initialisiert - überspringe parallelen Aufruf");
            return;
        }
        
        // IsInitialized also becomes true after a failed attempt, so only force: true, as used by
        // refresh and auto-install, retries.
        if (IsInitialized && !force)
        {
            _logger.LogInformation("ℹ️ ChatBotViewModel bereits initialisiert - überspringe");
            return;
        }
        
        _isInitializing = true;
        // While this is set, status events raised by the service during initialization still
        // update StatusMessage but add no availability note to the chat. Both flags are reset in
        // finally.
        _suppressStatusChatMessages = true;
        try
        {
            _logger.LogInformation("🚀 Initialisiere ChatBotViewModel...");
            StatusMessage = "Wird vorbereitet …";

            // Initialisiere ChatBot-Service
            await _chatBotService.InitializeAsync();

            // Initialisiere Modell-Management
            _logger.LogInformation("🔧 Initialisiere Modell-Management...");
            // Model statuses are refreshed before the stored selection is loaded. Copying the
            // selection into SelectedModel runs OnSelectedModelPropertyChanged, which does nothing
            // when the value already equals the service's selection.
            await _modelManagementService.RefreshModelStatusAsync();
            await _modelManagementService.LoadSelectedModelAsync();
            
            // Synchronisiere das ausgewählte Modell zur UI
            SelectedModel = _modelManagementService.SelectedModel;
            
            // Pruefe Service-Verfuegbarkeit
            _logger.LogInformation("🔍 Prüfe Service-Verfügbarkeit...");
            // This direct check overrides whatever IsServiceAvailable value status events set
            // during the initialization above.
            IsServiceAvailable = await _chatBotService.IsAvailableAsync();
            _logger.LogInformation("📊 Service verfügbar: {IsAvailable}", IsServiceAvailable);
            OnPropertyChanged(nameof(ShowAutoInstallButton));

            if (IsServiceAvailable)
            {
                StatusMessage = "Plani bereit";
                _logger.LogInformation("✅ ChatBotViewModel erfolgreich initialisiert - Plani bereit");
            }
            else
            {
                StatusMessage = "Bitte Installieren";
                _logger.LogWarning("ChatBotViewModel initialisiert, aber Service nicht verfügbar");
                
                // Prüfe ob Ollama installiert ist aber nicht läuft
                var status = await _installationService.GetInstallationStatusAsync();
                
                // Only "installed but not running" triggers an automatic start. When nothing is
                // installed, the status stays "Bitte Installieren" and ShowAutoInstallButton
                // becomes true.
                if (status.OllamaInstalled && !status.OllamaRunning)
                {
                    // Versuche Ollama zu starten
                    if (await _installationService.StartOllamaAsync())
                    {
                        // Warte kurz und prüfe erneut
                        await Task.Delay(2000);
                        // After a successful start and a fixed 2000 ms wait, the chat service is
                        // initialized again and availability is checked again. If it is still
                        // unavailable, the status line set above stays unless a status event
                        // changes it.
                        await _chatBotService.InitializeAsync();
                        IsServiceAvailable = await _chatBotService.IsAvailableAsync();
                        OnPropertyChanged(nameof(ShowAutoInstallButton));
                        
                        if (IsServiceAvailable)
                        {
                            StatusMessage = "Plani bereit";
                        }
                    }
                }
            }
            
            // Synchronisiere das ausgewählte Modell mit ChatBotService wenn Service verfügbar ist
            if (SelectedModel != null && IsServiceAvailable)
            {
                _logger.LogInformation("🔄 Setze initial ausgewähltes Modell im ChatBot-Service: {ModelName}", SelectedModel.Name);
                // The model is passed to the chat service only when the service is available.
                // Otherwise a later forced initialization does it.
                await _chatBotService.SetModelAsync(SelectedModel.Name);
            }

            IsInitialized = true;
            _logger.LogInformation("✅ ChatBotViewModel Initialisierung abgeschlossen");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei der Initialisierung des ChatBot ViewModels");
            StatusMessage = "Fehler bei der Initialisierung";
            IsServiceAvailable = false;
            IsInitialized = true; // Auch bei Fehler als initialisiert markieren um Endlosschleife zu vermeiden
        }
        finally
        {
            // Runs on success and on error, so an exception cannot leave later calls blocked or
            // status notes muted for good.
            _suppressStatusChatMessages = false;
            _isInitializing = false;
        }
    }
    
    /// <summary>
    /// Skips the message when a non-user message with exactly the same text is among the last three
    /// entries. Example: with 5 messages, Skip(2) checks entries 2 to 4; with 3 or fewer messages,
    /// all of them are checked.
    /// </summary>
    private void AddAssistantMessage(string message, bool markdown = true)
    {
        var lastAssistantMessages = ChatMessages.Count > 3
            ? ChatMessages.Skip(ChatMessages.Count - 3)
            : ChatMessages;

        if (lastAssistantMessages.Any(m => !m.IsUser && m.Message == message))
        {
            return;
        }
        
        ChatMessages.Add(new ChatMessage
        {
            Message = message,
            IsUser = false,
            Timestamp = DateTime.Now,
            IsMarkdown = markdown
        });
    }
    
    /// <summary>
    /// Sendet eine Chat-Nachricht
    /// </summary>
    [RelayCommand]
    private async Task SendMessageAsync()
    {
        // An empty or whitespace-only input, a request already running, or an unavailable service
        // makes this return silently, and the input box keeps its text.
        if (string.IsNullOrWhiteSpace(CurrentInput) || IsProcessing || !IsServiceAvailable)
            return;
            
        var userMessage = CurrentInput.Trim();
        CurrentInput = string.Empty;
        
        // The history is taken before the new question and the empty placeholder are added, so it
        // holds neither. Only the exact WelcomeMessage text is filtered out, so the cleared-chat
        // greeting, context notes, status notes and earlier error texts do go into the history.
        var conversationHistory = ChatMessages
            .Where(m => !m.IsProcessing && m.Message != WelcomeMessage)
            .ToList();
        
        // Benutzer-Nachricht hinzufuegen
        ChatMessages.Add(new ChatMessage
        {
            Message = userMessage,
            IsUser = true,
            IsMarkdown = false,
            Timestamp = DateTime.Now
        });
        
        // Bot-Antwort-Platzhalter hinzufuegen
        var responseMessage = new ChatMessage
        {
            Message = string.Empty,
            IsUser = false,
            IsProcessing = true,
            Timestamp = DateTime.Now
        };

        // Checked before the placeholder is added, so the placeholder shows the longer-wait text
        // from the moment it first appears.
        var modelReady = await _chatBotService.IsModelLoadedAsync();
        if (!modelReady)
        {
            responseMessage.ProcessingText = "Plani lädt das Sprachmodell – die erste Antwort dauert etwas länger";
        }

        ChatMessages.Add(responseMessage);
        
        // Set only after the placeholder is visible; the finally block resets it on every path.
        IsProcessing = true;
        
        try
        {
            var context = CreateCurrentContext();
            
            _logger.LogInformation("📤 Sende Anfrage an Plani: {UserMessage}", userMessage);

            // Progress<T> made here posts its callbacks to the UI thread's synchronization
            // context. Each report replaces the whole message, so it has to carry the full text so
            // far, not a fragment. The first report switches off the processing indicator.
            var streamProgress = new Progress<string>((partialText) =>
            {
                if (responseMessage.IsProcessing)
                {
                    responseMessage.IsProcessing = false;
                }

                responseMessage.Message = partialText;
            });

            var response = await _chatBotService.ProcessQueryAsync(userMessage, context, conversationHistory, streamProgress);
            
            // The final return value replaces the streamed text, so the message ends up matching
            // what the service returned.
            responseMessage.Message = response;
            responseMessage.IsProcessing = false;
            
            // The response may be null; the length is then logged as 0.
            _logger.LogInformation("📥 Plani Antwort erhalten ({Length} Zeichen)", response?.Length ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Fehler bei der Verarbeitung der Chat-Nachricht für Anfrage: {UserMessage}", userMessage);
            // The error text stays in the list without IsProcessing, so the next request's history
            // includes it.
            responseMessage.Message = $"❌ Fehler bei der Verarbeitung: {ex.Message}";
            responseMessage.IsProcessing = false;
        }
        finally
        {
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
        
        // Removes everything, including the WelcomeMessage greeting. The selection context is
        // kept. The replacement greeting differs from WelcomeMessage, so history filtering lets it
        // through.
        ChatMessages.Clear();
        
        // Begrüßungsnachricht hinzufügen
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
            // With IsRefreshing true, ShowAutoInstallButton is false, so the install button hides
            // for the whole refresh.
            IsRefreshing = true;
            StatusMessage = "Aktualisiere...";
            
            // Führe vollständige Re-Initialisierung durch
            await InitializeAsync(force: true);
            
            // If an initialization was already running, the forced call returned at once, and the
            // values logged here may still be in flux.
            _logger.LogInformation("✅ Manueller Refresh abgeschlossen: Status={Status}, Available={Available}", StatusMessage, IsServiceAvailable);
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
    /// Startet die automatische Ollama-Installation
    /// </summary>
    [RelayCommand]
    private async Task AutoInstallAsync()
    {
        try
        {
            // Opens the setup dialog with no owner. Any result other than true, including null,
            // counts as a cancellation.
            var success = DialogWindows.PlaniSetupDialog.ShowSetupDialog(null);
            
            if (success == true)
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = "🎉 Installation erfolgreich! Plani wird gestartet...",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });
                
                // Warte kurz und prüfe erneut
                await Task.Delay(2000);
                // Waits a fixed 2000 ms after setup, then forces a full initialization so the new
                // runtime is detected and started.
                await InitializeAsync(force: true);
            }
            else
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = "ℹ️ Installation wurde abgebrochen. Sie können sie jederzeit über den 'Installieren' Button wiederholen.",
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
    /// Aktualisiert den Kontext für bessere Antworten
    /// </summary>
    public void UpdateContext(int? studentId = null, int? offeringId = null, int? classId = null, int? teacherId = null, string? currentView = null)
    {
        // All four IDs are overwritten, so an argument left out clears the earlier selection.
        // Example: UpdateContext(studentId: 5) also clears an earlier offering. The view is
        // replaced only by a non-empty value.
        _logger.LogDebug("🔄 Kontext-Update: Student={StudentId}, Offering={OfferingId}, Class={ClassId}, Teacher={TeacherId}, View={CurrentView}",
            studentId, offeringId, classId, teacherId, currentView);
        
        SelectedStudentId = studentId;
        SelectedOfferingId = offeringId;
        SelectedClassId = classId;
        SelectedTeacherId = teacherId;
        
        if (!string.IsNullOrEmpty(currentView))
        {
            CurrentView = currentView;
        }
        
        // Fuege Kontext-Info als System-Nachricht hinzu
        if (studentId.HasValue || offeringId.HasValue || classId.HasValue || teacherId.HasValue)
        {
            // The note is added only when at least one ID is set. It names the kinds selected, not
            // the IDs.
            var contextText = GetContextDescription();
            if (!string.IsNullOrEmpty(contextText))
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = $"ℹ️ Kontext aktualisiert: {contextText}",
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
        // A new snapshot is taken for every request, so later selection changes do not alter a
        // request that is already running.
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
    /// Gibt eine Beschreibung des aktuellen Kontexts zurueck
    /// </summary>
    private string GetContextDescription()
    {
        // Example: with a student and a class set, the result is "Schüler ausgewählt, Klasse
        // ausgewählt"; with nothing set, it is an empty string.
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
    /// Event-Handler für Status-Änderungen des ChatBot-Services
    /// </summary>
    private void OnChatBotStatusChanged(object? sender, ChatBotStatusChangedEventArgs e)
    {
        _logger.LogInformation("🔄 ChatBot Status geändert: {OldStatus} → {NewStatus}", e.OldStatus, e.NewStatus);
        
        // Invoke is synchronous, so the service's raise waits until the UI is updated. Without an
        // application object, the whole update is skipped.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            ServiceStatus = e.NewStatus;
            // Processing counts as available, so the send guard and the install button do not
            // react while a reply is being produced.
            IsServiceAvailable = e.NewStatus == ChatBotStatus.Ready || e.NewStatus == ChatBotStatus.Processing;
            _logger.LogInformation("📊 UI aktualisiert: ServiceStatus={ServiceStatus}, IsServiceAvailable={IsServiceAvailable}", ServiceStatus, IsServiceAvailable);

            // Refresh ShowAutoInstallButton
            OnPropertyChanged(nameof(ShowAutoInstallButton));

            // Maps each status to the short status line; any status not listed shows the install
            // prompt.
            StatusMessage = e.NewStatus switch
            {
                ChatBotStatus.NotInitialized => "Bitte Installieren",
                ChatBotStatus.Initializing => "Wird vorbereitet …",
                ChatBotStatus.Ready => "Bereit",
                ChatBotStatus.Processing => "Denkt nach …",
                ChatBotStatus.Unavailable => "Bitte Installieren",
                ChatBotStatus.Error => "Nicht bereit",
                _ => "Bitte Installieren"
            };

            // During initialization the status line is updated but no chat note is added.
            if (_suppressStatusChatMessages)
            {
                return;
            }

            // The note appears only when Ready follows a status other than Processing or
            // Initializing, for example Unavailable to Ready or Error to Ready. The usual
            // Processing to Ready after each answer adds nothing, and AddAssistantMessage drops
            // repeats.
            if (e.NewStatus == ChatBotStatus.Ready && e.OldStatus != ChatBotStatus.Processing && e.OldStatus != ChatBotStatus.Initializing)
            {
                AddAssistantMessage("Plani ist jetzt verfügbar.", markdown: false);
            }
        });
    }
    
    /// <summary>
    /// Bereinigt Ressourcen
    /// </summary>
    public void Cleanup()
    {
        // Removes the three handlers added in the constructor. It should be called when the panel
        // is discarded so the services stop calling into this instance.
        if (_chatBotService != null)
        {
            _chatBotService.StatusChanged -= OnChatBotStatusChanged;
        }
        
        if (_modelManagementService != null)
        {
            _modelManagementService.SelectedModelChanged -= OnSelectedModelChanged;
            _modelManagementService.ModelStatusChanged -= OnModelStatusChanged;
        }
    }
    
    /// <summary>
    /// Event-Handler für Modell-Auswahl-Änderungen
    /// </summary>
    private void OnSelectedModelChanged(object? sender, OllamaModel? model)
    {
        // UI-Update im UI-Thread
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // This assignment runs OnSelectedModelPropertyChanged, which writes back to the
            // service only when the value is not null and differs from the service's current
            // selection.
            SelectedModel = model;
            _logger.LogInformation("🔄 Modell-Auswahl geändert: {ModelName}", model?.Name ?? "None");
        });
    }
    
    /// <summary>
    /// Event-Handler für Modell-Status-Änderungen
    /// </summary>
    private void OnModelStatusChanged(object? sender, OllamaModel model)
    {
        // UI-Update im UI-Thread
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _logger.LogDebug("📊 Modell-Status geändert: {ModelName} - Installiert: {IsInstalled}, Download: {IsDownloading}", 
                model.Name, model.IsInstalled, model.IsDownloading);
            
            // Aktualisiere IsModelDownloading wenn verfügbar
            IsModelDownloading = AvailableModels.Any(m => m.IsDownloading);
        });
    }
    
    /// <summary>
    /// Startet den Download eines bestimmten Modells
    /// </summary>
    [RelayCommand]
    private async Task DownloadModelAsync(OllamaModel model)
    {
        // Null, already installed or already downloading models are ignored, so a repeated click
        // cannot start a second download of the same model.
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
            
            // The handler is empty; this view model shows no progress of its own.
            var progress = new Progress<InstallationProgress>(p =>
            {
                // Progress wird bereits im ModelManagementService behandelt
            });
            
            var success = await _modelManagementService.DownloadModelAsync(model, progress);
            
            if (success)
            {
                ChatMessages.Add(new ChatMessage
                {
                    Message = $"✅ Modell **{model.DisplayName}** erfolgreich heruntergeladen!",
                    IsUser = false,
                    Timestamp = DateTime.Now
                });
                
                // Modell automatisch auswählen nach erfolgreichem Download
                _modelManagementService.SelectedModel = model;
                // The selection is set on the service and saved, and the chat service is switched
                // to it via SetModelAsync. SelectedModel here is not assigned in this method.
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
            // Logs the error and shows it in the chat; the command does not rethrow.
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
    /// Aktualisiert den Modell-Status
    /// </summary>
    [RelayCommand]
    private async Task RefreshModelsAsync()
    {
        try
        {
            _logger.LogInformation("🔄 Aktualisiere Modell-Status...");
            
            // Same order as in initialization, but there is no availability check and no call to
            // the chat service. The assignment below goes through OnSelectedModelPropertyChanged.
            await _modelManagementService.RefreshModelStatusAsync();
            await _modelManagementService.LoadSelectedModelAsync();
            SelectedModel = _modelManagementService.SelectedModel;
        }
        catch (Exception ex)
        {
            // Errors are only logged; nothing is shown in the chat or the status line.
            _logger.LogError(ex, "❌ Fehler beim Aktualisieren der Modelle");
        }
    }
    
    /// <summary>
    /// Wird aufgerufen wenn SelectedModel über Data-Binding geändert wird
    /// </summary>
    private void OnSelectedModelPropertyChanged(OllamaModel? value)
    {
        // A null selection is ignored. Values that already match the service are skipped, which
        // ends the loop between the service event and this handler.
        if (value != null && _modelManagementService.SelectedModel != value)
        {
            _modelManagementService.SelectedModel = value;
            
            // Runs in the background, so the property setter returns before the save and the chat
            // service model switch are done. Exceptions in this task are logged and shown in the
            // chat.
            _ = Task.Run(async () =>
            {
                try
                {
                await _modelManagementService.SaveSelectedModelAsync();
                
                // Setze auch im ChatBot-Service für Chat-Funktionalität
                if (_chatBotService != null)
                {
                    // The chat service gets the new model only after the save has finished.
                    _logger.LogInformation("🔄 Benutzer hat Modell gewechselt - setze im ChatBot-Service: {ModelName}", value.Name);
                    await _chatBotService.SetModelAsync(value.Name);
                    _logger.LogInformation("✅ Chat-Modell erfolgreich gewechselt zu: {ModelName}", value.Name);
                }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Fehler beim Modellwechsel: {ModelName}", value.Name);
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        AddAssistantMessage($"❌ Fehler beim Wechseln des Modells **{value.DisplayName}**: {ex.Message}"));
                }
            });
        }
    }
}
