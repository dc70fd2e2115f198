/*
 * Runs the Plani chat helper against a local Ollama server, letting the model answer staff
 * questions by calling handbook and database tools. The constructor builds one HttpClient-backed
 * OllamaApiClient, wraps it in a function-invoking IChatClient and registers the tool methods.
 * InitializeAsync must run before any query: it lists the installed models, picks the first
 * preferred match, sets Status to Ready and starts a background warm-up. ProcessQueryAsync then
 * assembles the messages (system prompt with chapter overview and resolved selection, trimmed
 * history, question) and streams the answer, stripping think blocks and reporting cleaned partial
 * text. Status is shared state: every change raises StatusChanged, and a query moves it from Ready
 * to Processing and back.
 */
using GTP.Models;
using GTP.Services.AI.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using OllamaSharp;
using OllamaSharp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace GTP.Services.AI
{
    /// <summary>
    /// Agentischer KI-Assistent „Plani", eingebettet in die Ganztagsplaner-Software.
    /// Nutzt lokales Ollama + Tool-Calling, damit das KI-Modell seine Fragen selbst
    /// anhand von Handbuch und Datenbank beantwortet.
    /// </summary>
    /// <remarks>
    /// Setup-Anleitung für den lokalen KI-Agenten (auch für die Weiterentwicklung):
    /// 1. Ollama installieren: https://ollama.com/download
    /// 2. Modell laden (tool-fähig): ollama pull qwen3:4b-instruct
    ///    Alternativ leichtgewichtig: ollama pull llama3.2:3b
    /// 3. Ist Ollama erreichbar und das Modell verfügbar, ist Plani sofort einsatzbereit.
    ///    Es wird kein API-Key benötigt – alles läuft lokal.
    /// </remarks>
    public class PlaniAgentService : IChatBotService
    {
        /// <summary>
        /// Used as the base address only when the injected HttpClient has none; it also appears in
        /// the "unreachable" log messages.
        /// </summary>
        private static readonly string OLLAMA_URL = Environment.GetEnvironmentVariable("GTP_OLLAMA_URL") ?? "http://localhost:11434";

        /// <summary>Maximale Anzahl bisheriger Gesprächsnachrichten, die mitgesendet werden.</summary>
        private const int MaxHistoryMessages = 8;

        /// <summary>
        /// Kontextfenster in Tokens, das dem Modell zugewiesen wird. Der Systemprompt samt
        /// Kapitel-Übersicht und Datenbestand belegt allein rund 6k Tokens, daher muss dieser
        /// Wert deutlich über dem von Ollama standardmäßig verwendeten Kontextfenster liegen.
        /// </summary>
        private const int ContextWindowTokens = 12288;

        /// <summary>
        /// Raw client, used directly for listing local and running models and for switching
        /// SelectedModel; _chatClient sends its requests through it.
        /// </summary>
        private readonly OllamaApiClient _ollamaClient;
        /// <summary>
        /// Built over _ollamaClient with function invocation, so tool calls the model requests are
        /// executed and their results sent back automatically before the final text streams out.
        /// </summary>
        private readonly IChatClient _chatClient;
        /// <summary>
        /// Passed with every user query; the warm-up request deliberately sends no tools.
        /// </summary>
        private readonly IList<AITool> _tools;

        /// <summary>
        /// Kept because every system prompt embeds its chapter overview; dataQueryTools, by
        /// contrast, is only needed to build _tools and is not stored.
        /// </summary>
        private readonly HandbookTools _handbookTools;
        /// <summary>
        /// Used only to turn the selected IDs in ChatContext into readable names for the prompt.
        /// </summary>
        private readonly GTP.UI.Services.Proxy.IDataServiceProxy _dataService;
        private readonly ILogger<PlaniAgentService> _logger;

        /// <summary>
        /// Starts at the enum's default value without raising StatusChanged.
        /// </summary>
        private ChatBotStatus _status;
        /// <summary>
        /// Default name the client is created with; InitializeAsync replaces it with the installed
        /// match, and SetModelAsync with the user's choice.
        /// </summary>
        private string _currentModel = "qwen3:4b-instruct";

        public ChatBotStatus Status
        {
            get => _status;
            // Private setter that raises StatusChanged only on a real change, so setting Ready
            // while already Ready is silent; handlers run synchronously on the thread that sets
            // the value.
            private set
            {
                if (_status != value)
                {
                    var oldStatus = _status;
                    _status = value;
                    StatusChanged?.Invoke(this, new ChatBotStatusChangedEventArgs { OldStatus = oldStatus, NewStatus = value });
                }
            }
        }

        public event EventHandler<ChatBotStatusChangedEventArgs>? StatusChanged;

        /// <summary>
        /// Every argument is checked for null, including dataQueryTools, which is used only here.
        /// The injected HttpClient is mutated: its base address is filled only if missing, but its
        /// timeout is always overwritten.
        /// </summary>
        public PlaniAgentService(HttpClient httpClient, HandbookTools handbookTools, DataQueryTools dataQueryTools,
            GTP.UI.Services.Proxy.IDataServiceProxy dataService, ILoggerFactory loggerFactory)
        {
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));
            _handbookTools = handbookTools ?? throw new ArgumentNullException(nameof(handbookTools));
            if (dataQueryTools == null) throw new ArgumentNullException(nameof(dataQueryTools));
            _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
            // The null-conditional call makes a null factory fall through to the throw instead of
            // failing with a NullReferenceException.
            _logger = loggerFactory?.CreateLogger<PlaniAgentService>()
                ?? throw new ArgumentNullException(nameof(loggerFactory));

            // HttpClient.Timeout can only be changed before the client sends its first request, so
            // the injected client must not have been used yet or the next statement throws.
            httpClient.BaseAddress ??= new Uri(OLLAMA_URL);
            // Grosszügiges Timeout für langsame lokale Modelle pro Modellaufruf.
            httpClient.Timeout = TimeSpan.FromMinutes(5);

            // The client starts with the default name even if that model is not installed;
            // InitializeAsync corrects it.
            _ollamaClient = new OllamaApiClient(httpClient, _currentModel);
            _chatClient = new ChatClientBuilder(_ollamaClient)
                .UseFunctionInvocation(loggerFactory)
                .Build();

            // AIFunctionFactory derives each tool's name and parameter schema from the method
            // signature, so these method names are what the model sees, and the system prompt
            // refers to them by name; renaming a method means updating the prompt text too.
            _tools = new List<AITool>
            {
                AIFunctionFactory.Create(handbookTools.SearchHandbook),
                AIFunctionFactory.Create(handbookTools.ReadHandbookChapter),
                AIFunctionFactory.Create(dataQueryTools.GetDatabaseSummary),
                AIFunctionFactory.Create(dataQueryTools.ListOfferings),
                AIFunctionFactory.Create(dataQueryTools.ListDailyOfferings),
                AIFunctionFactory.Create(dataQueryTools.GetOfferingParticipants),
                AIFunctionFactory.Create(dataQueryTools.GetClassStudents),
                AIFunctionFactory.Create(dataQueryTools.FindStudent),
                AIFunctionFactory.Create(dataQueryTools.GetBusChildren),
                AIFunctionFactory.Create(dataQueryTools.RunSqlQuery)
            };
        }

        /// <summary>
        /// Never throws: an unreachable server or missing model ends in Unavailable, an unexpected
        /// exception in Error.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                Status = ChatBotStatus.Initializing;
                _logger.LogInformation("Initialisiere Plani-Agent (Tool-Calling)...");

                // Null means listing failed (server unreachable); an empty array means the server
                // answered but has no models, which falls into the "no suitable model" branch
                // below.
                var installedModels = await GetInstalledModelNamesAsync();
                if (installedModels == null)
                {
                    Status = ChatBotStatus.Unavailable;
                    _logger.LogWarning("Ollama ist nicht erreichbar unter {Url}", OLLAMA_URL);
                    return;
                }

                // Bevorzugte tool-fähige Modelle der Reihe nach prüfen.
                string[] preferredModels = { "qwen3:4b-instruct", "llama3.2:3b" };
                string? selected = null;
                // The order of preferredModels decides, not the order of installed models: the
                // first preferred entry with any match wins. A name matches exactly
                // (case-insensitive) or as a prefix followed by a colon, so a preferred "m" would
                // also match an installed "m:latest".
                foreach (var preferred in preferredModels)
                {
                    selected = installedModels.FirstOrDefault(m =>
                        m.Equals(preferred, StringComparison.OrdinalIgnoreCase)
                        || m.StartsWith(preferred + ":", StringComparison.OrdinalIgnoreCase));
                    if (selected != null) break;
                }

                if (selected == null)
                {
                    Status = ChatBotStatus.Unavailable;
                    _logger.LogWarning("Kein tool-fähiges Modell installiert (erwartet: {Models}). Installierte Modelle: {Installed}",
                        string.Join(", ", preferredModels), string.Join(", ", installedModels));
                    return;
                }

                // Both must change together: the client sends SelectedModel with each request,
                // while _currentModel drives logging and IsModelLoadedAsync.
                _currentModel = selected;
                _ollamaClient.SelectedModel = selected;

                // Ready is set before the warm-up finishes, so an early query may still wait for
                // the model to load; IsModelLoadedAsync lets callers check for that.
                Status = ChatBotStatus.Ready;
                _logger.LogInformation("✅ Plani-Agent bereit mit Modell: {Model}", _currentModel);

                // Modell im Hintergrund vorwärmen, damit die erste Anfrage nicht
                // auf den Modell-Ladevorgang (mehrere Sekunden) warten muss.
                _ = Task.Run(WarmUpModelAsync);
            }
            catch (Exception ex)
            {
                // ProcessQueryAsync accepts only Ready, so after Error the helper stays unusable
                // until InitializeAsync is called again.
                Status = ChatBotStatus.Error;
                _logger.LogError(ex, "Fehler bei der Initialisierung des Plani-Agents");
            }
        }

        /// <summary>
        /// Lädt das Modell im Hintergrund, indem eine minimale Anfrage (einzelnes Token)
        /// an Ollama gesendet wird. Verhindert, dass die erste echte
        /// Anfrage auf die Modell-Kaltstart-Zeit warten muss.
        /// </summary>
        private async Task WarmUpModelAsync()
        {
            try
            {
                _logger.LogInformation("🔥 Wärme Modell '{Model}' im Hintergrund vor...", _currentModel);

                // Requests one output token with the same num_ctx as real queries, so the model is
                // loaded with the context size that the queries later ask for.
                var warmupOptions = new ChatOptions
                {
                    MaxOutputTokens = 1,
                    AdditionalProperties = new AdditionalPropertiesDictionary { ["num_ctx"] = ContextWindowTokens }
                };

                var warmupMessages = new List<ChatMessage>
                {
                    new ChatMessage(ChatRole.User, "OK")
                };

                // Caps the warm-up at three minutes, below the HttpClient's five-minute timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                // The streamed chunks are discarded; only the completed round trip matters,
                // because it forces the server to load the model.
                await foreach (var _ in _chatClient.GetStreamingResponseAsync(warmupMessages, warmupOptions, cts.Token)
                    .ConfigureAwait(false))
                {
                }

                _logger.LogInformation("🔥 Modell '{Model}' ist geladen und einsatzbereit", _currentModel);
            }
            catch (Exception ex)
            {
                // Fehler beim Vorwärmen sind unkritisch – die erste Anfrage lädt das Modell eben selbst.
                _logger.LogDebug(ex, "Vorwärmen des Modells fehlgeschlagen (unkritisch)");
            }
        }

        /// <summary>
        /// True only while Status is Ready and the server still answers a model listing; during
        /// Processing it reports false even though the server is fine. It does not re-check that
        /// the selected model is still installed.
        /// </summary>
        public async Task<bool> IsAvailableAsync()
        {
            var isAvailable = Status == ChatBotStatus.Ready;

            if (isAvailable)
            {
                isAvailable = await GetInstalledModelNamesAsync() != null;
            }

            return isAvailable;
        }

        /// <summary>
        /// Uses the same exact-or-colon-prefix rule as model selection, this time against the
        /// models the server currently holds in memory.
        /// </summary>
        public async Task<bool> IsModelLoadedAsync()
        {
            try
            {
                var runningModels = await _ollamaClient.ListRunningModelsAsync();
                return runningModels.Any(m => m.Name.Equals(_currentModel, StringComparison.OrdinalIgnoreCase)
                                           || m.Name.StartsWith(_currentModel + ":", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Abfrage der geladenen Modelle fehlgeschlagen");
                return true; // Im Zweifel wird angenommen, dass das Modell bereits geladen ist.
            }
        }

        /// <summary>
        /// The early return compares names case-sensitively, so a name differing only in case still
        /// goes through the install check. Status is not changed and no warm-up is started for the
        /// new model.
        /// </summary>
        public async Task SetModelAsync(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName) || _currentModel == modelName)
            {
                return;
            }

            // Nur tatsächlich installierte Modelle akzeptieren.
            var installedModels = await GetInstalledModelNamesAsync();
            // The name is stored as the caller gave it, so "m" is accepted and becomes
            // SelectedModel when only "m:latest" is installed. The switch is also ignored when the
            // listing fails.
            if (installedModels == null || !installedModels.Any(m => m.Equals(modelName, StringComparison.OrdinalIgnoreCase)
                || m.StartsWith(modelName + ":", StringComparison.OrdinalIgnoreCase)))
            {
                _logger.LogWarning("Modell '{ModelName}' ist nicht installiert – Wechsel wird ignoriert", modelName);
                return;
            }

            _currentModel = modelName;
            _ollamaClient.SelectedModel = modelName;
            _logger.LogInformation("✅ Modell gewechselt zu: {ModelName}", modelName);
        }

        /// <summary>
        /// Failures never throw; each path returns a German text for the user. Because only Ready
        /// is accepted and Processing is set for the whole run, a second call made while one is
        /// running gets the "not available" message. Progress receives the whole cleaned text so
        /// far each time, not just the new piece.
        /// </summary>
        public async Task<string> ProcessQueryAsync(string userQuery, ChatContext context,
            List<GTP.Models.ChatMessage>? conversationHistory = null, IProgress<string>? progress = null)
        {
            if (Status != ChatBotStatus.Ready)
            {
                return "Der KI-Assistent ist derzeit nicht verfügbar. Bitte richten Sie Plani über den Installieren-Knopf ein.";
            }

            if (string.IsNullOrWhiteSpace(userQuery))
            {
                return "Bitte stellen Sie eine Frage.";
            }

            try
            {
                Status = ChatBotStatus.Processing;
                _logger.LogInformation("🤖 Plani-Anfrage mit Modell '{Model}': {Query}", _currentModel, userQuery);

                var messages = await BuildMessagesAsync(userQuery, context, conversationHistory);

                // A low temperature keeps answers close to deterministic. AllowMultipleToolCalls
                // false asks for one tool call per model turn, while the invocation layer can
                // still run several rounds one after another.
                var options = new ChatOptions
                {
                    Tools = _tools,
                    Temperature = 0.1f,
                    AllowMultipleToolCalls = false,
                    // Ausreichend großes Kontextfenster, damit Systemprompt, Kapitel-Übersicht,
                    // Datenbestand und Tool-Roundtrip nicht von Ollama abgeschnitten werden.
                    AdditionalProperties = new AdditionalPropertiesDictionary { ["num_ctx"] = ContextWindowTokens }
                };

                // One five-minute budget covers the whole run, including all tool rounds. An
                // HttpClient timeout raises TaskCanceledException, which derives from
                // OperationCanceledException, so it also ends in the timeout message below.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));

                // Task.Run moves the streaming loop off the caller's synchronization context; if
                // the caller passes a Progress<T>, its handler still runs on the context that
                // created it.
                var response = await Task.Run(async () =>
                {
                    // Die Antwort wird gepuffert; nach jedem Teilstück werden <think>-Blöcke entfernt
                    // und der bereinigte Zwischenstand an die UI gemeldet.
                    string rawBuffer = string.Empty;
                    
                    await foreach (var chunk in _chatClient.GetStreamingResponseAsync(messages, options, cts.Token).ConfigureAwait(false))
                    {
                        if (!string.IsNullOrEmpty(chunk.Text))
                        {
                            // RemoveThinkBlocks is re-run over the whole buffer on every chunk, so
                            // a block that spans chunks is hidden until it closes. For example,
                            // the buffer "<think>abc" cleans to empty and nothing is reported;
                            // after "</think>Hallo" arrives, "Hallo" is reported.
                            rawBuffer += chunk.Text;
                            
                            // Wir bereinigen die Logik sofort, um fragmentierte think-Boxen auszufiltern
                            string filteredOutput = RemoveThinkBlocks(rawBuffer);
                            // Skipping empty results keeps the UI from being blanked while the
                            // model is still inside a think block.
                            if (filteredOutput.Length > 0)
                            {
                                progress?.Report(filteredOutput);
                            }
                        }
                    }
                    // The raw text is returned; cleaning is repeated once on the complete buffer
                    // below.
                    return rawBuffer;
                }, cts.Token);

                // A final pass with Trim on both ends, because the helper only trims leading
                // whitespace.
                response = RemoveThinkBlocks(response).Trim();

                // Covers answers that contained nothing but think blocks or whitespace.
                if (string.IsNullOrWhiteSpace(response))
                {
                    response = "Entschuldigung, ich konnte keine Antwort generieren. Bitte formulieren Sie die Frage anders.";
                }

                Status = ChatBotStatus.Ready;
                _logger.LogInformation("📥 Plani-Antwort erhalten ({Length} Zeichen)", response.Length);
                return response;
            }
            catch (OperationCanceledException)
            {
                // Each failure path resets Status to Ready, so the helper stays usable after a
                // timeout or error.
                Status = ChatBotStatus.Ready;
                _logger.LogWarning("Plani-Anfrage abgebrochen (Timeout): {Query}", userQuery);
                return "Die Anfrage hat zu lange gedauert und wurde abgebrochen. Bitte versuchen Sie es mit einer einfacheren Frage erneut.";
            }
            catch (Exception ex)
            {
                Status = ChatBotStatus.Ready;
                _logger.LogError(ex, "Fehler bei der Verarbeitung der Anfrage: {Query}", userQuery);
                return "Entschuldigung, bei der Verarbeitung Ihrer Anfrage ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.";
            }
        }

        /// <summary>
        /// Baut die Nachrichtenhistorie: Systemprompt (+ Kontextblock), letzte Gesprächsnachrichten, aktuelle Frage.
        /// </summary>
        private async Task<List<ChatMessage>> BuildMessagesAsync(string userQuery, ChatContext context,
            List<GTP.Models.ChatMessage>? conversationHistory)
        {
            // The system prompt must come first, then history, then the current question.
            var messages = new List<ChatMessage>
            {
                new ChatMessage(ChatRole.System, await BuildSystemPromptAsync(context))
            };

            if (conversationHistory != null)
            {
                // Messages still marked as processing and empty messages are dropped before taking
                // the last eight, so the eight are all real exchanges; with twelve valid messages,
                // the first four are discarded.
                var recentHistory = conversationHistory
                    .Where(m => !m.IsProcessing && !string.IsNullOrWhiteSpace(m.Message))
                    .TakeLast(MaxHistoryMessages);

                foreach (var message in recentHistory)
                {
                    // Any message that is not marked as the user's is sent with the assistant
                    // role.
                    messages.Add(new ChatMessage(message.IsUser ? ChatRole.User : ChatRole.Assistant, message.Message));
                }
            }

            messages.Add(new ChatMessage(ChatRole.User, userQuery));
            return messages;
        }

        /// <summary>
        /// Systemprompt: Rolle, Regeln, Handbuch-Kapitelübersicht und der aktuelle Datenkontext der Anwendung.
        /// </summary>
        private async Task<string> BuildSystemPromptAsync(ChatContext context)
        {
            // Rebuilt for every query, so the date and the resolved selection are always current.
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("Du bist Plani, der Assistent der Ganztagsplaner-Software für Schulen.");
            sb.AppendLine("Die Software verwaltet Schüler, Klassen, Lehrkräfte und Ganztags-Angebote (AGs, Betreuung, Lernzeit, Mittagessen).");
            sb.AppendLine("WICHTIGE BEGRIFFE: 'Angebote' sind die regulären wöchentlichen Angebote mit fester Zuweisung. " +
                          "'Tagesangebote' sind davon getrennte Ad-hoc-Angebote, die Kinder morgens per QR-Code nur für den aktuellen Tag wählen. " +
                          "Verwechsle die beiden nie: Für Tagesangebote nutze ListDailyOfferings, für reguläre Angebote ListOfferings.");
            // Uses the local clock with German culture formatting, so the weekday and month names
            // are German; the FindStudent rule relies on this line to know today's weekday.
            sb.AppendLine($"Heute ist {DateTime.Now.ToString("dddd, 'der' d. MMMM yyyy", new System.Globalization.CultureInfo("de-DE"))}.");
            sb.AppendLine();
            sb.AppendLine("REGELN:");
            sb.AppendLine("- Antworte immer auf Deutsch, kurz und für Lehrkräfte verständlich. Sieze den Nutzer immer (\"Sie\", niemals \"du\").");
            sb.AppendLine("- Dein Wissen über die Bedienung und das Verhalten der Anwendung stammt AUSSCHLIESSLICH aus dem Handbuch. Du hast KEIN eigenes Wissen darüber, wie diese Anwendung funktioniert.");
            sb.AppendLine("- Bedienungsfragen sind auch Problem- und Warum-Fragen ('X funktioniert nicht', 'Warum ist Y nicht online?', 'Was mache ich falsch?'). " +
                          "Bei ALLEN solchen Fragen: Rufe ZUERST SearchHandbook bzw. ReadHandbookChapter auf und antworte nur mit dem, was dort steht. " +
                          "Steht die Antwort nicht im Handbuch, sage das ehrlich – erfinde niemals Abläufe, Menüs oder Systemverhalten.");
            sb.AppendLine("- Bei Fragen zum DATENBESTAND (Wie viele ...? Wer ...? Welche Angebote ...?): " +
                          "Rufe IMMER ZUERST das passende Daten-Tool auf und antworte ausschließlich mit dessen Ergebnis. " +
                          "Antworte NIEMALS aus dem Gedächtnis und gib NIEMALS ausgedachte Beispiele (keine erfundenen Uhrzeiten, Zahlen, Namen oder Angebote).");
            sb.AppendLine("- RunSqlQuery nur, wenn kein anderes Tool passt.");
            sb.AppendLine("- Nenne in deiner Antwort NIEMALS interne Werkzeug- oder Funktionsnamen (z. B. ListOfferings, SearchHandbook, RunSqlQuery). Der Nutzer kennt keine Werkzeuge. Fordere den Nutzer nie auf, ein Werkzeug zu verwenden – rufe es stattdessen selbst auf.");
            sb.AppendLine("- Stelle keine Rückfrage, wenn du die Antwort direkt per Tool ermitteln kannst.");
            sb.AppendLine("- Fragen wie 'Wo ist Kind X (heute)?' beantwortest du über FindStudent: " +
                          "Die Teilnahme am betreffenden Wochentag zeigt, in welchem Angebot das Kind ist. Nimm den heutigen Wochentag, wenn kein Tag genannt wird.");
            sb.AppendLine("- Wenn du etwas nicht herausfinden kannst, sage das ehrlich.");
            sb.AppendLine();
            sb.AppendLine("HANDBUCH-KAPITEL (Nummer = Thema):");
            // The chapter overview is included in every query and makes up a large part of the
            // prompt that ContextWindowTokens must hold.
            sb.AppendLine(_handbookTools.GetChapterOverview());

            // When nothing is selected, the heading is left out along with the empty block.
            var contextBlock = await BuildContextBlockAsync(context);
            if (!string.IsNullOrEmpty(contextBlock))
            {
                sb.AppendLine();
                sb.AppendLine("AKTUELLER KONTEXT IN DER ANWENDUNG:");
                sb.Append(contextBlock);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Löst IDs aus dem ChatContext in Klartext auf, damit die KI weiß, was „ausgewählt" ist.
        /// </summary>
        private async Task<string> BuildContextBlockAsync(ChatContext context)
        {
            // Each selected ID costs its own data-service call, and IDs that resolve to nothing
            // are skipped silently. Because the builder is returned after the catch, an exception
            // keeps the lines already written but skips the remaining lookups; a null context also
            // ends here and yields an empty block.
            var sb = new System.Text.StringBuilder();

            try
            {
                if (!string.IsNullOrEmpty(context.CurrentView))
                {
                    sb.AppendLine($"- Aktuelle Ansicht: {context.CurrentView}");
                }

                if (context.SelectedStudentId.HasValue)
                {
                    var student = await _dataService.GetStudentByIdAsync(context.SelectedStudentId.Value);
                    if (student != null)
                    {
                        // A student without a class is shown with "-" instead of a class name.
                        sb.AppendLine($"- Ausgewählter Schüler: {student.FirstName} {student.LastName} (Klasse {student.SchoolClass?.Name ?? "-"})");
                    }
                }

                if (context.SelectedOfferingId.HasValue)
                {
                    var offering = await _dataService.GetOfferingByIdAsync(context.SelectedOfferingId.Value);
                    if (offering != null)
                    {
                        sb.AppendLine($"- Ausgewähltes Angebot: {offering.Name} ({offering.Acronym})");
                    }
                }

                if (context.SelectedClassId.HasValue)
                {
                    var schoolClass = await _dataService.GetSchoolClassByIdAsync(context.SelectedClassId.Value);
                    if (schoolClass != null)
                    {
                        sb.AppendLine($"- Ausgewählte Klasse: {schoolClass.Name}");
                    }
                }

                if (context.SelectedTeacherId.HasValue)
                {
                    var teacher = await _dataService.GetTeacherByIdAsync(context.SelectedTeacherId.Value);
                    if (teacher != null)
                    {
                        sb.AppendLine($"- Ausgewählte Lehrkraft: {teacher.Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Kontextauflösung fehlgeschlagen – fahre ohne Kontextblock fort");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Entfernt <code>&lt;think&gt;</code>-Blöcke aus der Modellausgabe (z. B. von Qwen3).
        /// Ein noch nicht geschlossener Think-Block am Ende wird ebenfalls entfernt.
        /// </summary>
        private static string RemoveThinkBlocks(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // The lazy pattern with Singleline removes each closed block separately, even across
            // line breaks: "<think>a</think>Hi<think>b</think>!" becomes "Hi!".
            var cleaned = System.Text.RegularExpressions.Regex.Replace(
                text,
                @"<think>.*?</think>",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

            // Offener <think>-Block ohne Abschluss: alles ab dort abschneiden
            var thinkStart = cleaned.IndexOf("<think>", StringComparison.OrdinalIgnoreCase);
            if (thinkStart >= 0)
            {
                cleaned = cleaned.Substring(0, thinkStart);
            }

            // Removes only leading newlines and spaces, for example those left where a block stood
            // at the start; tabs and trailing whitespace stay.
            return cleaned.TrimStart('\n', '\r', ' ');
        }

        /// <summary>
        /// Returns null on any failure and never an exception, so callers can tell "unreachable"
        /// (null) apart from "no models installed" (empty array).
        /// </summary>
        private async Task<string[]?> GetInstalledModelNamesAsync()
        {
            try
            {
                var models = await _ollamaClient.ListLocalModelsAsync();
                return models.Select(m => m.Name).ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Ollama nicht erreichbar unter {Url}", OLLAMA_URL);
                return null;
            }
        }
    }
}
