/*
 * Answers chat questions for a school all-day planner by talking to a local Ollama server over
 * HTTP. A query either goes through an SQL path handled by IDynamicQueryService or through a
 * prompt built from IDataContextService data. InitializeAsync must run first: it probes /api/tags,
 * picks a model and moves Status to Ready, and ProcessQueryAsync turns away any request made in
 * another state. Questions are routed by keyword matching. The SQL path falls back to the
 * static-context path whenever SQL generation, execution or response building fails, and the
 * static path returns a fixed apology instead of throwing. The selected model name in
 * _currentModel and the Status value are shared by all calls, and every Status change raises
 * StatusChanged.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GTP.Models;
using GTP.Entities;

namespace GTP.Services.AI
{
    /// <summary>
    /// Implementierung des ChatBot-Service mit lokalem Ollama
    /// </summary>
    public class OllamaChatBotService : IChatBotService
    {
        /// <summary>
        /// The constructor sets this client's timeout and base address, so the relative endpoint
        /// paths below resolve against the Ollama URL.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IDataContextService _dataContextService;
        private readonly IDynamicQueryService _dynamicQueryService;
        private readonly ILogger<OllamaChatBotService> _logger;
        /// <summary>
        /// Relative paths resolve against this base. /api/tags lists installed models and also
        /// serves as the reachability probe. /api/generate produces completions, and /api/ps lists
        /// the models currently loaded in memory.
        /// </summary>
        private const string DEFAULT_OLLAMA_URL = "http://localhost:11434";
        private const string GENERATE_ENDPOINT = "/api/generate";
        private const string TAGS_ENDPOINT = "/api/tags";
        private const string PS_ENDPOINT = "/api/ps";
        
        /// <summary>
        /// Written only through the Status setter so that each change is reported. It holds the
        /// enum's default value until InitializeAsync runs.
        /// </summary>
        private ChatBotStatus _status;
        
        /// <summary>
        /// Aktueller Status des ChatBots
        /// </summary>
        public ChatBotStatus Status
        {
            get => _status;
            private set
            {
                // Only real transitions raise StatusChanged. Assigning the current value again,
                // such as Ready to Ready after an answer, raises nothing.
                if (_status != value)
                {
                    // The old value is captured before the overwrite so the event args can carry
                    // both states.
                    var oldStatus = _status;
                    _status = value;
                    StatusChanged?.Invoke(this, new ChatBotStatusChangedEventArgs
                    {
                        OldStatus = oldStatus,
                        NewStatus = value
                    });
                }
            }
        }

        /// <summary>
        /// Event wird ausgelöst wenn sich der Status ändert
        /// </summary>
        public event EventHandler<ChatBotStatusChangedEventArgs>? StatusChanged;

        /// <summary>
        /// Wechselt das verwendete KI-Modell zur Laufzeit
        /// </summary>
        /// <param name="modelName">Name des neuen Modells</param>
        public async Task SetModelAsync(string modelName)
        {
            // Empty or whitespace names are rejected without throwing and without changing
            // anything. The caller gets no signal apart from the log entry.
            if (string.IsNullOrWhiteSpace(modelName))
            {
                _logger.LogWarning("⚠️ Versuch, leeren Modellnamen zu setzen - ignoriert");
                return;
            }
            
            // This comparison is ordinal and case-sensitive, while the availability check below
            // ignores case. So "Llama3.2:3B" versus a current "llama3.2:3b" passes this check,
            // matches the server list below, and is then stored as typed.
            if (_currentModel == modelName)
            {
                _logger.LogDebug("ℹ️ Modell {ModelName} ist bereits ausgewählt", modelName);
                return;
            }
            
            _logger.LogInformation("🔄 Wechsle Modell von '{OldModel}' zu '{NewModel}'", _currentModel, modelName);
            
            // Überprüfe dass das neue Modell verfügbar ist
            var availableModels = await GetAvailableModelsAsync();
            // A null list (the tag request failed) and a list without the name are handled the
            // same way: the current model is left unchanged.
            if (availableModels == null || !availableModels.Any(m => m.Equals(modelName, StringComparison.OrdinalIgnoreCase)))
            {
                _logger.LogWarning("⚠️ Modell '{ModelName}' ist nicht verfügbar. Verfügbare Modelle: {AvailableModels}", 
                    modelName, availableModels != null ? string.Join(", ", availableModels) : "keine");
                return;
            }
            
            // Only this method forwards a model choice to _dynamicQueryService. InitializeAsync
            // changes _currentModel alone.
            _currentModel = modelName;
            
            // Aktualisiere das Modell auch im DynamicQueryService
            _dynamicQueryService.SetModel(modelName);
            
            _logger.LogInformation("✅ Modell erfolgreich gewechselt zu: {ModelName}", _currentModel);
        }
        
        /// <summary>
        /// Aktuell verwendetes Ollama-Modell
        /// </summary>
        private string _currentModel = "llama3.2:3b";
        /// <summary>
        /// Field initialisers run before the constructor body, so this value is already set when
        /// the constructor uses it for BaseAddress.
        /// </summary>
        private string _ollamaUrl = DEFAULT_OLLAMA_URL;

        /// <summary>
        /// Konstruktor für OllamaChatBotService
        /// </summary>
        /// <param name="httpClient">HTTP Client für API-Anfragen</param>
        /// <param name="dataContextService">Service für Kontextdaten</param>
        /// <param name="dynamicQueryService">Service für dynamische SQL-Generierung</param>
        /// <param name="logger">Logger-Instanz</param>
        public OllamaChatBotService(
            HttpClient httpClient,
            IDataContextService dataContextService,
            IDynamicQueryService dynamicQueryService,
            ILogger<OllamaChatBotService> logger)
        {
            // Null dependencies fail at construction rather than on first use.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _dataContextService = dataContextService ?? throw new ArgumentNullException(nameof(dataContextService));
            _dynamicQueryService = dynamicQueryService ?? throw new ArgumentNullException(nameof(dynamicQueryService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // HTTP Client konfigurieren
            _httpClient.Timeout = TimeSpan.FromMinutes(3);
            // HttpClient accepts Timeout and BaseAddress changes only before its first request, so
            // the injected client must not have sent anything yet. The 3-minute client timeout is
            // longer than the 90-second token in SendOllamaRequestAsync, so that token ends
            // generate calls first.
            _httpClient.BaseAddress = new Uri(_ollamaUrl);
        }

        /// <summary>
        /// Initialisiert den ChatBot-Service
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                // Whatever state came before is overwritten, and subscribers see the start of
                // initialisation right away.
                Status = ChatBotStatus.Initializing;
                _logger.LogInformation("Initialisiere Ollama ChatBot Service...");

                // Setze Standard-Modell
                _currentModel = "llama3.2:3b";
                
                // Prüfe ob Ollama erreichbar ist
                var isAvailable = await CheckOllamaAvailabilityAsync();
                // If Ollama is unreachable, the method stops before any model lookup. Status stays
                // Unavailable until InitializeAsync is called again; nothing in this class
                // retries.
                if (!isAvailable)
                {
                    Status = ChatBotStatus.Unavailable;
                    _logger.LogWarning("Ollama ist nicht erreichbar unter {OllamaUrl}", _ollamaUrl);
                    return;
                }

                // Prüfe ob das konfigurierte Modell verfügbar ist
                var availableModels = await GetAvailableModelsAsync();
                // A null result (failed tag request) and an empty list both go to the Error branch
                // below.
                if (availableModels?.Length > 0)
                {
                    // Versuche das bevorzugte Modell zu finden (llama3.2:3b als Standard)
                    var preferredModels = new[] { "llama3.2:3b", "llama3.2:3b", "llama3.1:8b", "llama3:8b" };
                    string? selectedModel = null;
                    
                    // Preferences are checked in order, but only the family part before the colon
                    // is compared, as a substring. With ["mistral:7b", "llama3.2:1b"] installed,
                    // the first prefix "llama3.2" is contained in "llama3.2:1b", so that model is
                    // chosen even though its tag differs. The last prefix "llama3" matches any
                    // "llama3.x" name as well.
                    foreach (var preferred in preferredModels)
                    {
                        if (availableModels.Any(m => m.Contains(preferred.Split(':')[0])))
                        {
                            // First returns the earliest name, in server order, that contains the
                            // prefix.
                            selectedModel = availableModels.First(m => m.Contains(preferred.Split(':')[0]));
                            break;
                        }
                    }
                    
                    // Falls kein bevorzugtes Modell gefunden, verwende das erste verfügbare
                    if (selectedModel == null)
                    {
                        // When no preference matches, the first model in the server's order is
                        // used, so the result depends on how /api/tags orders its list.
                        selectedModel = availableModels[0];
                    }
                    
                    // This compares against the default just assigned above, so the log shows
                    // whether the default was kept or replaced.
                    if (_currentModel != selectedModel)
                    {
                        _logger.LogInformation("Wechsle von Modell {OldModel} zu {NewModel} (verfügbar: {AvailableModels})", 
                            _currentModel, selectedModel, string.Join(", ", availableModels));
                        _currentModel = selectedModel;
                    }
                    else
                    {
                        _logger.LogInformation("Verwende Modell: {Model}", _currentModel);
                    }
                }
                else
                {
                    // The server is reachable but reports no models, so initialisation ends in
                    // Error rather than Unavailable.
                    Status = ChatBotStatus.Error;
                    _logger.LogError("Keine Modelle in Ollama verfügbar");
                    return;
                }

                // Ready is reached only after a model has been chosen.
                Status = ChatBotStatus.Ready;
                _logger.LogInformation("✅ Ollama ChatBot Service erfolgreich initialisiert mit Modell: {Model}", 
                    _currentModel);
            }
            catch (Exception ex)
            {
                // Any exception during initialisation ends here, including failures inside the
                // availability or model helpers that escape their own handling.
                Status = ChatBotStatus.Error;
                _logger.LogError(ex, "Fehler bei der Initialisierung des Ollama ChatBot Service");
                // The setter above has already raised an event if the state changed. This second
                // event adds the exception and a message, with OldStatus fixed to Initializing
                // whatever the earlier state was.
                StatusChanged?.Invoke(this, new ChatBotStatusChangedEventArgs
                {
                    OldStatus = ChatBotStatus.Initializing,
                    NewStatus = ChatBotStatus.Error,
                    Exception = ex,
                    Message = "Initialisierung fehlgeschlagen"
                });
            }
        }

        /// <summary>
        /// Prüft ob der Service verfügbar ist
        /// </summary>
        /// <returns>True wenn verfügbar</returns>
        public async Task<bool> IsAvailableAsync()
        {
            // The && short-circuits, so the network probe runs only when Status is Ready. During
            // Processing this returns false without sending a request.
            return Status == ChatBotStatus.Ready && await CheckOllamaAvailabilityAsync();
        }

        /// <summary>
        /// Verarbeitet eine Benutzeranfrage
        /// </summary>
        /// <param name="userQuery">Benutzeranfrage</param>
        /// <param name="context">Kontext der Anfrage</param>
        /// <param name="conversationHistory">Bisherige Konversation (optional)</param>
        /// <returns>Antwort des ChatBots</returns>
        /// <param name="progress">Wird nicht gemeldet: die Antwort kommt ungestreamt als Rückgabewert</param>
        public async Task<string> ProcessQueryAsync(string userQuery, ChatContext context, List<ChatMessage>? conversationHistory = null, IProgress<string>? progress = null)
        {
            // Any state other than Ready gets this fixed text, including Processing while another
            // query is running. Because Processing is set below, overlapping calls are turned away
            // until the first one finishes.
            if (Status != ChatBotStatus.Ready)
            {
                return "Der KI-Assistent ist derzeit nicht verfügbar. Bitte stellen Sie sicher, dass Ollama läuft.";
            }

            // Blank questions return at once, without any Ollama or database call.
            if (string.IsNullOrWhiteSpace(userQuery))
            {
                return "Bitte stellen Sie eine Frage.";
            }

            try
            {
                // Each path below sets Status back to Ready on its own, on success and on its
                // handled failures.
                Status = ChatBotStatus.Processing;
                _logger.LogInformation("🔍 Verarbeite Benutzeranfrage mit Modell '{Model}': {Query}", _currentModel, userQuery);

                // Prüfe ob die Frage dynamische SQL-Generierung benötigt
                if (await IsSqlGeneratableQueryAsync(userQuery))
                {
                    _logger.LogInformation("🔍 Verwende dynamische SQL-Generierung für: {UserQuery}", userQuery);
                    // The SQL path falls back to the static path by itself, so a question routed
                    // here by mistake costs extra work rather than an error.
                    return await ProcessWithDynamicSqlAsync(userQuery, context, conversationHistory);
                }

                _logger.LogInformation("📋 Verwende statischen Kontext für: {UserQuery}", userQuery);
                return await ProcessWithStaticContextAsync(userQuery, context, conversationHistory);
            }
            catch (Exception ex)
            {
                // The inner paths catch their own exceptions, so this is reached only by failures
                // outside them. Status then stays Error, and later queries get the not-available
                // message until InitializeAsync runs again.
                Status = ChatBotStatus.Error;
                _logger.LogError(ex, "Fehler bei der Verarbeitung der Benutzeranfrage: {UserQuery}", userQuery);
                return "Entschuldigung, bei der Verarbeitung Ihrer Anfrage ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.";
            }
        }
        
        /// <summary>
        /// Prüft ob die Frage dynamische SQL-Generierung benötigt
        /// </summary>
        /// <param name="userQuery">Benutzeranfrage</param>
        /// <returns>True wenn SQL-Generierung benötigt wird</returns>
        private Task<bool> IsSqlGeneratableQueryAsync(string userQuery)
        {
            // Schlüsselwörter die dynamische SQL benötigen
            var sqlKeywords = new[] {
                "wie viele", "wer ist", "welche", "liste", "zeige", "alle", 
                "schüler", "klasse", "lehrer", "angebot", "teilnehmer",
                "count", "anzahl", "namen", "in der klasse", "in klasse",
                "gehören", "sind in", "hat", "gibt es", "teilnehmen", "angebote",
                "buskinder", "sonderpädagogisch", "ganztag", "ganztagsbetreuung",
                "ganztagsschule", "ganztags", "station", "stationen", "haltestelle",
                "haltestellen", "bus", "marktplatz", "bahnhof", "kirchenstraße",
                "sportplatz", "dorfmitte", "waldweg", "industriegebiet", "mühlstraße",
                "friedhof", "feuerwehr", "fährt", "fahren", "zur station", "zum",
                "steigen", "steigt", "ein", "aus", "einsteigen", "aussteigen", 
                "wo steigen", "steigen wo", "wo ein", "wo aus"
            };
            
            // ToLowerInvariant maps "Schüler" and "SCHÜLER" to "schüler". Keywords therefore must
            // be lowercase to match at all.
            var lowerQuery = userQuery.ToLowerInvariant();
            // Matching is a plain substring test, and one hit is enough. Short entries such as
            // "ein", "aus", "hat" or "zum" also match inside longer words: "Was kann ich
            // einstellen?" contains "ein" and is routed to the SQL path.
            var result = sqlKeywords.Any(keyword => lowerQuery.Contains(keyword));
            // The check is synchronous; Task.FromResult only satisfies the Task-returning
            // signature.
            return Task.FromResult(result);
        }

        /// <summary>
        /// Verarbeitet Anfrage mit dynamischer SQL-Generierung
        /// </summary>
        /// <param name="userQuery">Benutzeranfrage</param>
        /// <param name="context">Kontext</param>
        /// <param name="conversationHistory">Bisherige Konversation (optional)</param>
        /// <returns>KI-Antwort</returns>
        private async Task<string> ProcessWithDynamicSqlAsync(string userQuery, ChatContext context, List<ChatMessage>? conversationHistory = null)
        {
            try
            {
                // 1. SQL generieren mit dynamischem Query Service
                var sqlQuery = await _dynamicQueryService.GenerateSqlQueryAsync(userQuery, context);
                
                // If no SQL text comes back, the static path answers instead.
                if (string.IsNullOrWhiteSpace(sqlQuery))
                {
                    _logger.LogWarning("Keine SQL-Query generiert, verwende Fallback");
                    return await ProcessWithStaticContextAsync(userQuery, context, conversationHistory);
                }
                
                // 2. Query ausführen
                var queryResult = await _dynamicQueryService.ExecuteQueryAsync(sqlQuery);
                
                // The SQL error message is only logged; the user gets the static-path answer
                // instead.
                if (!queryResult.Success)
                {
                    _logger.LogError("SQL-Ausführung fehlgeschlagen: {Error}", queryResult.ErrorMessage);
                    return await ProcessWithStaticContextAsync(userQuery, context, conversationHistory);
                }
                
                // 3. KI-Antwort auf Basis der Ergebnisse generieren
                var response = await _dynamicQueryService.GenerateResponseAsync(userQuery, sqlQuery, queryResult);
                
                // Ready is set here only after all three steps succeed. The fallback calls set
                // Status themselves.
                Status = ChatBotStatus.Ready;
                return response;
            }
            catch (Exception ex)
            {
                // An exception from any of the three steps falls back the same way. The static
                // path catches its own exceptions, so this method returns text rather than
                // throwing.
                _logger.LogError(ex, "Fehler bei dynamischer SQL-Verarbeitung");
                return await ProcessWithStaticContextAsync(userQuery, context, conversationHistory);
            }
        }
        
        /// <summary>
        /// Verarbeitet Anfrage mit statischem Kontext
        /// </summary>
        /// <param name="userQuery">Benutzeranfrage</param>
        /// <param name="context">Kontext</param>
        /// <param name="conversationHistory">Bisherige Konversation (optional)</param>
        /// <returns>KI-Antwort</returns>
        private async Task<string> ProcessWithStaticContextAsync(string userQuery, ChatContext context, List<ChatMessage>? conversationHistory = null)
        {
            // Context loading, prompt building and the HTTP call share one handler, so a failure
            // in any of them produces the same apology text.
            try
            {
                // Lade relevante Kontextdaten
                var contextData = await _dataContextService.GetContextualDataAsync(context);
                
                // Erstelle den Prompt für Ollama
                var prompt = CreatePrompt(userQuery, contextData, context, conversationHistory);
                
                // Sende Anfrage an Ollama
                var response = await SendOllamaRequestAsync(prompt);
                
                Status = ChatBotStatus.Ready;
                return response;
            }
            catch (Exception ex)
            {
                // Status is reset to Ready rather than Error so the next question can still be
                // processed. Failures caught here include the HttpRequestException thrown for a
                // non-success reply and the cancellation after 90 seconds.
                Status = ChatBotStatus.Ready;
                _logger.LogError(ex, "Fehler bei der Verarbeitung der Benutzeranfrage: {Query}", userQuery);
                return "Entschuldigung, bei der Verarbeitung Ihrer Anfrage ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.";
            }
        }

        /// <summary>
        /// Prüft über /api/ps, ob das aktuelle Modell bereits im Speicher von Ollama liegt
        /// </summary>
        public async Task<bool> IsModelLoadedAsync()
        {
            try
            {
                // /api/ps is read with the tags response shape, because only the models array and
                // each entry's name are needed.
                var json = await _httpClient.GetStringAsync(PS_ENDPOINT);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var running = JsonSerializer.Deserialize<OllamaTagsResponse>(json, options);
                // The full name, tag included, must match, ignoring case: a running "llama3.2:3b"
                // matches a current "Llama3.2:3B", but "llama3.2:1b" does not. A missing or null
                // models array gives false.
                return running?.Models?.Any(m => m.Name.Equals(_currentModel, StringComparison.OrdinalIgnoreCase)) == true;
            }
            catch (Exception ex)
            {
                // Network errors and JSON parse errors both end here and are logged only at debug
                // level.
                _logger.LogDebug(ex, "Abfrage der geladenen Modelle fehlgeschlagen");
                return true; // Im Zweifel wird angenommen, dass das Modell bereits geladen ist.
            }
        }

        #region Private Methods

        /// <summary>
        /// Prüft ob Ollama erreichbar ist
        /// </summary>
        private async Task<bool> CheckOllamaAvailabilityAsync()
        {
            try
            {
                // Any success status counts as reachable; the response body is not read.
                var response = await _httpClient.GetAsync(TAGS_ENDPOINT);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Ollama Verfügbarkeitsprüfung fehlgeschlagen");
                // Connection errors and client timeouts return false, so this check never throws.
                return false;
            }
        }

        /// <summary>
        /// Holt die verfügbaren Modelle von Ollama
        /// </summary>
        private async Task<string[]?> GetAvailableModelsAsync()
        {
            try
            {
                // This uses the same endpoint as the availability check, so InitializeAsync sends
                // two tag requests in a row.
                var response = await _httpClient.GetAsync(TAGS_ENDPOINT);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    _logger.LogDebug("Ollama API Response: {Response}", json);
                    
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var tagsResponse = JsonSerializer.Deserialize<OllamaTagsResponse>(json, options);
                    
                    // A successful reply without a models array gives an empty array, not null.
                    // Null is kept for a non-success reply or an exception, although both callers
                    // treat the two cases alike.
                    var modelNames = tagsResponse?.Models?.Select(m => m.Name).ToArray() ?? Array.Empty<string>();
                    _logger.LogDebug("Parsed models: [{Models}]", string.Join(", ", modelNames));
                    
                    return modelNames;
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der verfügbaren Modelle");
                return null;
            }
        }

        /// <summary>
        /// Erstellt den Prompt für die KI-Anfrage
        /// </summary>
        private string CreatePrompt(string userQuery, string contextData, ChatContext context, List<ChatMessage>? conversationHistory = null)
        {
            // The sections always come in this order: role and rules, database data, recent
            // history, the current question, and finally the "ANTWORT:" cue for the model to
            // continue from.
            var prompt = new StringBuilder();
            
            // Erweiterte System-Rolle und Anweisungen für den Ganztagsplaner
            prompt.AppendLine("Du bist Plani, ein hilfsreicher Assistent für die Ganztagsplaner-Software einer Schule.");
            prompt.AppendLine("Du hilfst bei der Verwaltung von Schülern, Angeboten (AGs, Betreuung, Lernzeit, Mittagessen), Lehrkräften und Klassen.");
            prompt.AppendLine();
            prompt.AppendLine("WICHTIGE REGELN:");
            prompt.AppendLine("- Antworte IMMER auf Deutsch");
            prompt.AppendLine("- Beziehe dich auf die bereitgestellten aktuellen Daten");
            prompt.AppendLine("- Wenn spezifische Daten nicht verfügbar sind, erkläre was benötigt wird");
            prompt.AppendLine("- Sei präzise und hilfreich");
            prompt.AppendLine("- Verwende die korrekten Fachbegriffe (AG, Betreuung, Lernzeit, Mittagessen, Ganztag, etc.)");
            prompt.AppendLine();

            // Aktuelle Kontextdaten hinzufügen 
            if (!string.IsNullOrEmpty(contextData))
            {
                // The data section is skipped when contextData is null or empty, leaving the model
                // only the rules and the question.
                prompt.AppendLine("AKTUELLE DATEN AUS DER GANZTAGSPLANER-DATENBANK:");
                prompt.AppendLine(contextData);
                prompt.AppendLine();
            }

            // Bisherige Konversation hinzufügen (für Fortsetzung der Unterhaltung)
            if (conversationHistory != null && conversationHistory.Count > 0)
            {
                // Entries with IsProcessing set are removed before TakeLast, so placeholders do
                // not use up slots. Of ten messages whose last one is a placeholder, nine remain,
                // and messages four to nine are shown. The six kept are simply the latest by
                // position, not split by role.
                prompt.AppendLine("BISHERIGE KONVERSATION:");
                
                // Nur die letzten 6 Nachrichten zeigen (3 User + 3 Assistant)
                var recentMessages = conversationHistory
                    .Where(m => !m.IsProcessing) // Keine "Verarbeite Anfrage" Nachrichten
                    .TakeLast(6)
                    .ToList();
                    
                foreach (var msg in recentMessages)
                {
                    // Every message not marked as from the user is labelled PLANI.
                    var roleLabel = msg.IsUser ? "BENUTZER" : "PLANI";
                    prompt.AppendLine($"{roleLabel}: {msg.Message}");
                }
                
                prompt.AppendLine();
            }

            // Aktuelle Benutzeranfrage
            prompt.AppendLine($"AKTUELLE BENUTZERANFRAGE: {userQuery}");
            prompt.AppendLine();
            // The prompt ends on the answer label so the completion continues directly as Plani's
            // reply.
            prompt.AppendLine("ANTWORT:");

            return prompt.ToString();
        }

        /// <summary>
        /// Sendet eine Anfrage an den Ollama-Server
        /// </summary>
        private async Task<string> SendOllamaRequestAsync(string prompt)
        {
            // With Stream false, Ollama returns the whole answer as one JSON object, which the
            // single ReadAsStringAsync below relies on.
            var requestBody = new OllamaGenerateRequest
            {
                Model = _currentModel, // Verwende das aktuell konfigurierte Modell
                Prompt = prompt,
                Stream = false,
                Options = new OllamaOptions
                {
                    Temperature = 0.0f,     // Deterministisch für schnelle Antworten
                    TopP = 0.5f,           // Reduziert für weniger Denkzeit
                    TopK = 5,              // Begrenzt Auswahl für schnellere Antworten
                    RepeatPenalty = 1.0f,  // Normal
                    NumPredict = 200,      // Reduziert für kürzere, schnellere Antworten
                    NumCtx = 2048,         // Kleiner Kontext für schnellere Verarbeitung
                    NumBatch = 512,        // Batch-Größe für schnellere Verarbeitung
                    NumGpu = 1,            // GPU-Beschleunigung nutzen
                    UseMLock = true        // Speicher sperren für schnellere Zugriffe
                }
            };

            // SnakeCaseLower turns the property names into lowercase snake case: Model becomes
            // "model", TopP "top_p", NumPredict "num_predict" and NumCtx "num_ctx". That is why
            // the request classes need no attributes.
            var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions 
            { 
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                WriteIndented = false
            });

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            _logger.LogInformation("🤖 Sende Anfrage an Ollama mit Modell: {Model}", _currentModel);

            // Timeout-Handling für lange Anfragen (90 Sekunden)
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            
            // The 90-second token usually fires before the 3-minute client timeout. Its
            // cancellation surfaces as an exception that ProcessWithStaticContextAsync catches.
            // The token source is disposed when the method returns.
            var response = await _httpClient.PostAsync(GENERATE_ENDPOINT, content, timeoutCts.Token);

            // On a non-success reply, the body is read only for the log, and then an exception is
            // thrown for the caller's handler.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("Ollama Anfrage fehlgeschlagen. Status: {StatusCode}, Content: {Content}", 
                    response.StatusCode, errorContent);
                throw new HttpRequestException($"Ollama Anfrage fehlgeschlagen: {response.StatusCode}");
            }

            // The body is read without the timeout token, so only sending and receiving the
            // headers are bounded by the 90 seconds.
            var responseJson = await response.Content.ReadAsStringAsync();
            // The same naming policy maps "response", "created_at", "done" and "model" back onto
            // OllamaGenerateResponse.
            var ollamaResponse = JsonSerializer.Deserialize<OllamaGenerateResponse>(responseJson, 
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });

            // This is null only when the JSON is null or its response field is explicitly null. If
            // the field is missing, the empty-string default is kept, and an empty answer is
            // returned.
            if (ollamaResponse?.Response == null)
            {
                _logger.LogWarning("Leere Antwort von Ollama erhalten");
                return "Entschuldigung, ich habe keine Antwort generieren können.";
            }

            _logger.LogDebug("Ollama Antwort erhalten: {Length} Zeichen", ollamaResponse.Response.Length);
            // Leading and trailing whitespace is removed before the text goes back to the caller.
            return ollamaResponse.Response.Trim();
        }

        #endregion

        #region Ollama API Models

        /// <summary>
        /// Mirrors the /api/generate request body and is serialised with the snake-case policy
        /// above.
        /// </summary>
        private class OllamaGenerateRequest
        {
            public string Model { get; set; } = string.Empty;
            public string Prompt { get; set; } = string.Empty;
            public bool Stream { get; set; }
            public OllamaOptions? Options { get; set; }
        }

        /// <summary>
        /// The defaults of the last four properties equal the values SendOllamaRequestAsync sets,
        /// so leaving them out there would send the same numbers.
        /// </summary>
        private class OllamaOptions
        {
            public float Temperature { get; set; }
            public float TopP { get; set; }
            public int TopK { get; set; }
            public float RepeatPenalty { get; set; }
            public int NumPredict { get; set; }
            public int NumCtx { get; set; } = 2048;
            public int NumBatch { get; set; } = 512;
            public int NumGpu { get; set; } = 1;
            public bool UseMLock { get; set; } = true;
        }

        /// <summary>
        /// Read with the snake-case policy; only Response is used by this class.
        /// </summary>
        private class OllamaGenerateResponse
        {
            public string Model { get; set; } = string.Empty;
            public DateTime CreatedAt { get; set; }
            public string Response { get; set; } = string.Empty;
            public bool Done { get; set; }
        }

        /// <summary>
        /// Explicit names are used because this type is read without a naming policy. It serves
        /// both /api/tags and /api/ps.
        /// </summary>
        private class OllamaTagsResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("models")]
            public OllamaModel[]? Models { get; set; }
        }

        /// <summary>
        /// Name is the only property this class compares. The other properties mirror further
        /// fields of each model entry.
        /// </summary>
        private class OllamaModel
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string Name { get; set; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("model")]
            public string Model { get; set; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("modified_at")]
            public DateTime ModifiedAt { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("size")]
            public long Size { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("digest")]
            public string Digest { get; set; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("details")]
            public OllamaModelDetails? Details { get; set; }
        }
        
        /// <summary>
        /// Every property is nullable, so fields missing from the server's details object stay null
        /// instead of failing deserialisation.
        /// </summary>
        private class OllamaModelDetails
        {
            [System.Text.Json.Serialization.JsonPropertyName("parent_model")]
            public string? ParentModel { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("format")]
            public string? Format { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("family")]
            public string? Family { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("families")]
            public string[]? Families { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("parameter_size")]
            public string? ParameterSize { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("quantization_level")]
            public string? QuantizationLevel { get; set; }
        }

        #endregion
    }
}
