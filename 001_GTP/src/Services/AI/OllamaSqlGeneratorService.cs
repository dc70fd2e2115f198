using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace GTP.Services.AI;

/// <summary>
/// Local LLM-based SQL Generator using Ollama for intelligent SQL generation
/// </summary>
public class OllamaSqlGeneratorService : ISqlGeneratorService
{
    /// <summary>
    /// Shared by every request. The constructor sets its base address and timeout once, so relative
    /// paths like "/api/tags" resolve against the local server.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<OllamaSqlGeneratorService> _logger;
    /// <summary>
    /// Root of the local Ollama server; each request below uses a relative path joined onto it.
    /// </summary>
    private const string OLLAMA_API_URL = "http://localhost:11434";
    private const string GENERATE_ENDPOINT = "/api/generate";
    /// <summary>
    /// Initial value of _currentModel, used until SetModel supplies a non-blank name.
    /// </summary>
    private const string DEFAULT_MODEL = "llama3.2:3b";
    
    // Current model can be updated dynamically
    private string _currentModel = DEFAULT_MODEL;

    // Complete database schema for the LLM with natural language mappings
    private const string DATABASE_SCHEMA = @"
=== VOLLSTÄNDIGES DATENBANK-SCHEMA (SQLite) ===

🏫 **HAUPTTABELLEN**

1. **Students** (Schüler) - Die wichtigste Tabelle
   - Id (INTEGER, Primary Key)
   - FirstName (TEXT) - Vorname des Schülers
   - LastName (TEXT) - Nachname des Schülers
   - AddInfo (TEXT) - Zusatzinformationen zum Schüler
   - SchoolClassId (INTEGER, Foreign Key → SchoolClasses.Id) - Zugehörige Klasse
   - NeedsSpecialEducation (BOOLEAN) - Sonderpädagogischer Bedarf (0/1)
   - IsBusChild (BOOLEAN) - Ist Buskind (0/1)
   - BusInfo (TEXT) - Bus-Station/Haltestelle (z.B. 'Marktplatz', 'Bahnhof', 'Sportplatz')

2. **SchoolClasses** (Schulklassen)
   - Id (INTEGER, Primary Key)
   - Name (TEXT) - Klassenname (z.B. '1a', '2b', '3c', '4d')
   - TeacherId (INTEGER, Foreign Key → Teachers.Id) - Klassenlehrer
   - Absent (BOOLEAN) - Klasse abwesend (0/1)
   - AdditionalInformation (TEXT) - Zusatzinformationen zur Klasse

3. **Teachers** (Lehrkräfte)
   - Id (INTEGER, Primary Key)
   - Name (TEXT) - Kurzname der Lehrkraft (z.B. 'Müller', 'Schmidt')
   - FullName (TEXT) - Vollständiger Name
   - AdditionalInformation (TEXT) - Zusatzinformationen
   - Color (TEXT) - Farbe für UI (Hex-Format)

4. **Offerings** (Angebote/AGs)
   - Id (INTEGER, Primary Key)
   - Acronym (TEXT) - Kürzel (z.B. 'HAB', 'Sport', 'Kunst')
   - Name (TEXT) - Vollständiger Name des Angebots
   - Day (INTEGER) - Wochentag (1=Montag, 2=Dienstag, 3=Mittwoch, 4=Donnerstag, 5=Freitag)
   - OfferingType (INTEGER) - Art des Angebots (Enum-Werte)
   - TeacherId (INTEGER, Foreign Key → Teachers.Id) - Betreuende Lehrkraft
   - Room (TEXT) - Raum/Ort des Angebots
   - FullDay (BOOLEAN) - Ganztägiges Angebot (0/1)
   - AdditionalInformation (TEXT) - Zusatzinformationen

5. **Participations** (Teilnahmen) - Verknüpfungstabelle
   - Id (INTEGER, Primary Key)
   - OfferingId (INTEGER, Foreign Key → Offerings.Id) - Angebot
   - StudentId (INTEGER, Foreign Key → Students.Id) - Teilnehmender Schüler
   - HINWEIS: In der DB heißt das Feld 'Student_Id', nicht 'StudentId'!

6. **OfferingSchoolClasses** (Klassenzuordnung für Angebote) - Verknüpfungstabelle
   - Id (INTEGER, Primary Key)
   - OfferingId (INTEGER, Foreign Key → Offerings.Id) - Angebot
   - SchoolClassId (INTEGER, Foreign Key → SchoolClasses.Id) - Zugelassene Klasse
   - Definiert, welche Klassen sich für ein Angebot anmelden dürfen

🔗 **BEZIEHUNGEN (JOINs)**
- Students.SchoolClassId → SchoolClasses.Id (Schüler gehört zu Klasse)
- SchoolClasses.TeacherId → Teachers.Id (Klasse hat Klassenlehrer)
- Offerings.TeacherId → Teachers.Id (Angebot wird von Lehrkraft betreut)
- Participations.OfferingId → Offerings.Id (Teilnahme an Angebot)
- Participations.Student_Id → Students.Id (Schüler nimmt teil)
- OfferingSchoolClasses.OfferingId → Offerings.Id (Angebot → Klasse Zuordnung)
- OfferingSchoolClasses.SchoolClassId → SchoolClasses.Id (Klasse → Angebot Zuordnung)

📊 **HÄUFIGE ABFRAGE-MUSTER**

BUS-STATIONEN (sehr häufig!):
- Alle Stationen: SELECT DISTINCT BusInfo FROM Students WHERE IsBusChild = 1 AND BusInfo IS NOT NULL AND BusInfo != ''
- Stationen mit Anzahl: SELECT BusInfo, COUNT(*) as Anzahl FROM Students WHERE IsBusChild = 1 AND BusInfo IS NOT NULL GROUP BY BusInfo
- Schüler pro Station: SELECT BusInfo, FirstName, LastName FROM Students WHERE IsBusChild = 1 AND BusInfo = 'StationName'

KLASSEN-ABFRAGEN:
- Schüler in Klasse: SELECT s.* FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE sc.Name = 'KlassenName'
- Klassenlehrer: SELECT t.Name FROM Teachers t JOIN SchoolClasses sc ON t.Id = sc.TeacherId WHERE sc.Name = 'KlassenName'

ANGEBOTS-ABFRAGEN:
- Teilnehmer eines Angebots: SELECT s.FirstName, s.LastName FROM Students s JOIN Participations p ON s.Id = p.Student_Id WHERE p.OfferingId = X
- Angebote eines Schülers: SELECT o.Name FROM Offerings o JOIN Participations p ON o.Id = p.OfferingId WHERE p.Student_Id = X

⚡ **WICHTIGE SQL-REGELN**
- Verwende SQLite-Syntax
- NUR SELECT-Queries erlaubt
- Nutze aussagekräftige Aliase: s (Students), sc (SchoolClasses), t (Teachers), o (Offerings), p (Participations)
- IMMER JOINs für Beziehungen verwenden
- ORDER BY für sortierte Ergebnisse
- Bei BusInfo: IMMER prüfen auf IS NOT NULL AND BusInfo != ''
- Bei Participations: Feldname ist 'Student_Id', nicht 'StudentId'!
- Antworte NUR mit der SQL-Query, keine Erklärungen

🎯 **KRITISCHE BEISPIELE - LERNE DIESE MUSTER!**

**WOCHENTAG-ABFRAGEN (Day ist NUR in Offerings!):**
- ""Was wird montags angeboten?"" → SELECT DISTINCT o.Name, o.Acronym FROM Offerings o WHERE o.Day = 1 ORDER BY o.Name
- ""Was wird dienstags angeboten?"" → SELECT DISTINCT o.Name, o.Acronym FROM Offerings o WHERE o.Day = 2 ORDER BY o.Name
- ""Was wird montags und donnerstags angeboten?"" → SELECT DISTINCT o.Name, o.Acronym FROM Offerings o WHERE o.Day IN (1, 4) ORDER BY o.Name
- ""Welche AGs gibt es mittwochs?"" → SELECT o.Name, o.Acronym FROM Offerings o WHERE o.Day = 3 AND o.OfferingType = 0 ORDER BY o.Name

**BUS-ABFRAGEN (nur Students-Tabelle):**
- ""Welche Busstationen haben wir?"" → SELECT DISTINCT s.BusInfo as Station FROM Students s WHERE s.IsBusChild = 1 AND s.BusInfo IS NOT NULL AND s.BusInfo != '' ORDER BY s.BusInfo
- ""Wie viele Kinder pro Busstation?"" → SELECT s.BusInfo as Station, COUNT(*) as AnzahlKinder FROM Students s WHERE s.IsBusChild = 1 AND s.BusInfo IS NOT NULL AND s.BusInfo != '' GROUP BY s.BusInfo ORDER BY s.BusInfo

**TEILNAHME-ABFRAGEN (mit Participations JOIN):**
- ""Welche Schüler nehmen an Sport-AG teil?"" → SELECT s.FirstName, s.LastName FROM Students s JOIN Participations p ON s.Id = p.Student_Id JOIN Offerings o ON p.OfferingId = o.Id WHERE o.Name LIKE '%Sport%'
- ""An welchen Angeboten nimmt Max Mustermann teil?"" → SELECT o.Name, o.Day FROM Offerings o JOIN Participations p ON o.Id = p.OfferingId JOIN Students s ON p.Student_Id = s.Id WHERE s.FirstName = 'Max' AND s.LastName = 'Mustermann'

**KLASSEN-ABFRAGEN:**
- ""Welche Schüler sind in Klasse 2a?"" → SELECT s.FirstName, s.LastName FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE sc.Name = '2a' ORDER BY s.LastName, s.FirstName
";

    /// <summary>
    /// Takes an injected HttpClient and reconfigures it. HttpClient rejects changes to BaseAddress
    /// and Timeout once it has sent a request, so the client passed in must not have been used yet.
    /// </summary>
    public OllamaSqlGeneratorService(HttpClient httpClient, ILogger<OllamaSqlGeneratorService> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _httpClient.BaseAddress = new Uri(OLLAMA_API_URL);
        // Client-wide ceiling of five minutes. SendOllamaRequestAsync adds its own two-minute
        // token, so on generate calls the shorter limit ends the wait first, while
        // IsAvailableAsync relies on this one alone.
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Sets the model to be used for SQL generation
    /// </summary>
    /// <param name="modelName">Name of the Ollama model (e.g., "llama3.2:3b", "mistral:7b")</param>
    public void SetModel(string modelName)
    {
        // Null, empty or whitespace names are ignored and the previous model stays active.
        // Requests read _currentModel when they are sent, so a change applies from the next call
        // on.
        if (!string.IsNullOrWhiteSpace(modelName))
        {
            _currentModel = modelName;
            _logger.LogDebug("🔄 SqlGeneratorService Modell gesetzt auf: {ModelName}", _currentModel);
        }
    }

    /// <summary>
    /// Reachability probe. Any success status from the model-list endpoint counts as available, and
    /// any exception, such as a refused connection or a timeout, yields false instead of
    /// propagating.
    /// </summary>
    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync("/api/tags");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Pipeline: build the prompt, send it with deterministic settings, clean the reply, check
    /// statement shape and keywords, then check topic patterns. Each rejection returns null, so the
    /// caller can tell "no usable SQL" apart from a real query.
    /// </summary>
    public async Task<string?> GenerateSqlAsync(string userQuery, ChatContext context)
    {
        try
        {
            _logger.LogInformation("🤖 LLM generiert SQL mit Modell '{Model}' für: {UserQuery}", _currentModel, userQuery);
            
            var prompt = CreateSqlGenerationPrompt(userQuery, context);
            // Only the first 500 characters are logged, so the long schema text does not flood the
            // debug output.
            _logger.LogDebug("🔍 Sende Prompt an LLM: {Prompt}", prompt.Length > 500 ? prompt.Substring(0, 500) + "..." : prompt);
            
            // false selects the SQL sampling profile: temperature 0, top_k 1 and at most 100
            // predicted tokens.
            var response = await SendOllamaRequestAsync(prompt, false);
            _logger.LogDebug("🤖 LLM Rohausgabe: '{RawResponse}'", response ?? "NULL");

            if (string.IsNullOrWhiteSpace(response))
            {
                _logger.LogWarning("❌ LLM hat keine SQL-Query generiert (leere Antwort)");
                return null;
            }

            // The raw reply is kept so the rejection log below can show what the model produced
            // before cleaning.
            var originalResponse = response;
            response = CleanSqlQuery(response);
            _logger.LogDebug("🧹 SQL bereinigt: '{OriginalSql}' → '{CleanedSql}'", originalResponse, response);

            // Cleaning can yield an empty string, or text that does not start with SELECT when the
            // reply contains no SELECT at all; both fail here.
            if (!IsValidSelectQuery(response))
            {
                _logger.LogWarning("❌ LLM hat ungültige SQL generiert: {SqlQuery}", response);
                _logger.LogDebug("🔍 Original LLM Response: {OriginalResponse}", originalResponse);
                return null;
            }

            // Validate against common patterns
            if (!ValidateCommonPatterns(response, userQuery))
            {
                // ValidateCommonPatterns can only fail for bus-station questions. This branch is
                // therefore reached only when such SQL lacks BusInfo, IsBusChild or an IS NOT NULL
                // check.
                _logger.LogWarning("⚠️ SQL entspricht nicht den erwarteten Mustern für: {UserQuery}", userQuery);
                _logger.LogDebug("🔍 Generierte SQL: {SqlQuery}", response);
                return null;
            }

            _logger.LogInformation("✅ LLM-generierte SQL validiert: {SqlQuery}", response);
            return response;
        }
        catch (Exception ex)
        {
            // Lands here for any failure, including the HttpRequestException that
            // SendOllamaRequestAsync throws on a non-success status; each becomes null.
            _logger.LogError(ex, "Fehler bei LLM-SQL-Generierung");
            return null;
        }
    }

    /// <summary>
    /// Unlike GenerateSqlAsync, every path here returns a sentence: a German error text for failed
    /// queries or model trouble, otherwise the model's reply.
    /// </summary>
    public async Task<string?> GenerateResponseAsync(string originalQuery, string sqlQuery, QueryResult queryResult)
    {
        try
        {
            // A failed query is reported straight away from its ErrorMessage, without calling the
            // model.
            if (!queryResult.Success)
            {
                return $"Entschuldigung, bei der Datenabfrage ist ein Fehler aufgetreten: {queryResult.ErrorMessage}";
            }

            _logger.LogInformation("💬 [CHAT-MODELL] LLM generiert Antwort mit Modell '{Model}' für: {OriginalQuery}", _currentModel, originalQuery);
            
            var prompt = CreateResponseGenerationPrompt(originalQuery, sqlQuery, queryResult);
            // true selects the looser answer profile (temperature 0.3, up to 500 tokens), so the
            // wording can vary while the content stays close to the data.
            var response = await SendOllamaRequestAsync(prompt, true);

            if (string.IsNullOrWhiteSpace(response))
            {
                return "Entschuldigung, ich konnte keine passende Antwort generieren.";
            }

            _logger.LogInformation("✅ LLM-generierte Antwort erstellt");
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei LLM-Antwort-Generierung");
            return "Entschuldigung, bei der Antwort-Generierung ist ein Fehler aufgetreten.";
        }
    }

    /// <summary>
    /// The prompt runs in this order: schema, quoted question, context lines, then task rules that
    /// repeat the weekday and participation cases. The question appears twice, once under the
    /// request heading and again in the analysis section. The closing line asks for SQL only, but
    /// CleanSqlQuery still strips any fences or prose the model adds anyway.
    /// </summary>
    private string CreateSqlGenerationPrompt(string userQuery, ChatContext context)
    {
        var contextInfo = GetContextInfo(context);
        
        return $@"{DATABASE_SCHEMA}

=== BENUTZERANFRAGE ===
""{userQuery}""

=== AKTUELLER KONTEXT ===
{contextInfo}

=== AUFGABE ===
Analysiere die Benutzeranfrage und generiere eine präzise SQLite SELECT-Query.

🚨 **KRITISCHE REGELN:**
- Für WOCHENTAG-Abfragen (""Was wird montags angeboten?""):
  ✅ RICHTIG: SELECT o.Name FROM Offerings o WHERE o.Day = 1
  ❌ FALSCH: JOIN mit Participations (Day ist NUR in Offerings!)
  
- Für TEILNAHME-Abfragen (""Wer nimmt an X teil?""):
  ✅ RICHTIG: JOIN Students mit Participations
  
- Bei BusInfo: Prüfe IMMER auf IS NOT NULL AND BusInfo != ''
- Bei Participations: Feldname ist 'Student_Id', nicht 'StudentId'
- Nutze aussagekräftige Aliase und ORDER BY für bessere Lesbarkeit
- Für ""Welche X haben wir?"" → SELECT DISTINCT für eindeutige Werte

🔍 **STRUKTURIERTE ANALYSE:**
Frage: ""{userQuery}""

**SCHRITT 1: FRAGE-TYP IDENTIFIZIEREN**
- Wochentag-Abfrage? (""montags"", ""dienstags"", etc.) → NUR Offerings-Tabelle, Day-Feld
- Bus-Abfrage? (""station"", ""bus"", ""fahren"") → NUR Students-Tabelle, BusInfo-Feld  
- Teilnahme-Abfrage? (""wer nimmt teil"", ""welche Angebote hat X"") → JOIN mit Participations
- Klassen-Abfrage? (""Klasse 2a"", ""welche Schüler"") → JOIN mit SchoolClasses

**SCHRITT 2: TABELLEN BESTIMMEN**
- Offerings: Für Angebote, Wochentage, Angebots-Typen
- Students: Für Schüler, Bus-Info, Klassen-Zugehörigkeit
- Participations: NUR für Schüler-Angebot-Verknüpfungen
- SchoolClasses: Für Klassen-Namen und Klassen-Info

**SCHRITT 3: HÄUFIGE FEHLER VERMEIDEN**
❌ NIEMALS: WHERE p.Day = X (Participations hat KEIN Day-Feld!)
✅ IMMER: WHERE o.Day = X (Day ist in Offerings!)
❌ NIEMALS: Participations für reine Wochentag-Abfragen
✅ IMMER: Participations nur für ""wer nimmt teil"" Fragen

Antworte NUR mit der SQL-Query, keine Erklärungen:";
    }

    /// <summary>
    /// The model sees the SQL as well as FormattedResult, so it can relate the columns to the
    /// question. Empty results are covered only by the instruction to say so politely.
    /// </summary>
    private string CreateResponseGenerationPrompt(string originalQuery, string sqlQuery, QueryResult queryResult)
    {
        return $@"
=== URSPRÜNGLICHE FRAGE ===
{originalQuery}

=== AUSGEFÜHRTE SQL-QUERY ===
{sqlQuery}

=== ERGEBNISSE ===
{queryResult.FormattedResult}

=== AUFGABE ===
Formuliere eine natürliche, freundliche Antwort auf die ursprüngliche Frage basierend auf den SQL-Ergebnissen.
Verwende die konkreten Daten aus den Ergebnissen.
Antworte auf Deutsch und sei präzise aber freundlich.
Wenn keine Ergebnisse gefunden wurden, sage das höflich.

Antwort:";
    }

    /// <summary>
    /// Posts one non-streaming generate request and returns the reply text. A non-success status
    /// throws HttpRequestException, while a timeout or unparseable JSON returns an empty string,
    /// which both callers treat as no answer.
    /// </summary>
    private async Task<string> SendOllamaRequestAsync(string prompt, bool isResponseGeneration = false)
    {
        // Both profiles share one anonymous shape, as the conditional expression requires. Seed 42
        // fixes the sampling so a repeated prompt tends to repeat its output. In the SQL profile,
        // temperature 0 with top_k 1 picks the most likely token at each step.
        var options = isResponseGeneration 
            ? new { temperature = 0.3f, top_p = 0.9f, top_k = 40, repeat_penalty = 1.1f, num_predict = 500, seed = 42 }
            : new { temperature = 0.0f, top_p = 0.1f, top_k = 1, repeat_penalty = 1.1f, num_predict = 100, seed = 42 };

        // stream = false makes the server send a single JSON object holding the whole reply, which
        // the single Deserialize call below expects.
        var request = new
        {
            // Use dynamically managed model
            model = _currentModel,
            prompt = prompt,
            stream = false,
            options = options
        };

        // The snake_case policy leaves the already lower-case member names as they are, so the
        // body carries model, prompt, stream and options with the option keys unchanged.
        var jsonContent = JsonSerializer.Serialize(request, new JsonSerializerOptions 
        { 
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower 
        });
        
        var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

        _logger.LogDebug("🌐 Sende HTTP-Request an Ollama mit Modell: {Model}", _currentModel);
        // Wall-clock start time, used for the duration logs on both the success path and the
        // timeout path.
        var startTime = DateTime.Now;
        
        // Timeout für LLM-Request setzen (120 Sekunden statt default)
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        
        try 
        {
            // Passes the token from the two-minute source. Cancellation through it, or the
            // client's own timeout, surfaces as TaskCanceledException and is caught below.
            var response = await _httpClient.PostAsync(GENERATE_ENDPOINT, content, cts.Token);
            
            var duration = DateTime.Now - startTime;
            _logger.LogDebug("⏱️ HTTP-Request dauerte: {Duration}ms", duration.TotalMilliseconds);

            if (!response.IsSuccessStatusCode)
            {
                // The body is read only for the log; the exception thrown below carries just the
                // status code.
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("❌ Ollama SQL-Anfrage fehlgeschlagen. Status: {StatusCode}, Content: {Content}", 
                    response.StatusCode, errorContent);
                throw new HttpRequestException($"Ollama Anfrage fehlgeschlagen: {response.StatusCode}");
            }

            var jsonResponse = await response.Content.ReadAsStringAsync();
            _logger.LogDebug("📥 Ollama JSON Response: {JsonResponse}", 
                jsonResponse.Length > 200 ? jsonResponse.Substring(0, 200) + "..." : jsonResponse);
            
            try
            {
                // Property names are matched through the JsonPropertyName attributes. A JSON null
                // body gives a null object and therefore an empty string.
                var ollamaResponse = JsonSerializer.Deserialize<OllamaResponse>(jsonResponse);
                _logger.LogDebug("🔍 Deserialisiert - Model: {Model}, Done: {Done}, Response: '{Response}'", 
                    ollamaResponse?.Model, ollamaResponse?.Done, ollamaResponse?.Response);
                return ollamaResponse?.Response ?? string.Empty;
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError(jsonEx, "❌ JSON-Deserialisierung fehlgeschlagen für: {JsonResponse}", jsonResponse);
                return string.Empty;
            }
        }
        catch (TaskCanceledException timeoutEx)
        {
            // The duration shows which limit ended the wait. Either way the empty result is
            // handled by the callers like an empty reply.
            var duration = DateTime.Now - startTime;
            _logger.LogWarning("⏰ Ollama SQL-Request Timeout nach {Duration}ms: {Message}", 
                duration.TotalMilliseconds, timeoutEx.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Lists only the selected IDs that have values, and always adds the current view. For example,
    /// SelectedClassId 3 with nothing else set gives "Ausgewählte Klasse: ID 3" followed by the
    /// view line.
    /// </summary>
    private string GetContextInfo(ChatContext context)
    {
        var info = new System.Text.StringBuilder();
        
        if (context.SelectedStudentId.HasValue)
            info.AppendLine($"Ausgewählter Schüler: ID {context.SelectedStudentId}");
        if (context.SelectedClassId.HasValue)
            info.AppendLine($"Ausgewählte Klasse: ID {context.SelectedClassId}");
        if (context.SelectedTeacherId.HasValue)
            info.AppendLine($"Ausgewählte Lehrkraft: ID {context.SelectedTeacherId}");
        if (context.SelectedOfferingId.HasValue)
            info.AppendLine($"Ausgewähltes Angebot: ID {context.SelectedOfferingId}");

        info.AppendLine($"Aktuelle Ansicht: {context.CurrentView}");
        
        return info.ToString();
    }

    /// <summary>
    /// Reduces a free-form reply to SQL. It drops markdown fences and skips blank lines and
    /// whole-line comments, starts collecting at the first line beginning with SELECT, and stops
    /// after the first line ending in a semicolon. For example, "```sql\nSELECT o.Name\nFROM
    /// Offerings o;\n```\nFertig" becomes "SELECT o.Name\nFROM Offerings o;".
    /// </summary>
    private string CleanSqlQuery(string sqlQuery)
    {
        if (string.IsNullOrWhiteSpace(sqlQuery))
            return string.Empty;

        // SQL-Code-Blöcke entfernen
        sqlQuery = sqlQuery.Replace("```sql", "").Replace("```", "");

        // In einzelne Zeilen aufteilen und Kommentare/Erklärungen entfernen
        var lines = sqlQuery.Split('\n');
        // Holds the collected lines, already trimmed.
        var sqlLines = new List<string>();
        bool foundSelect = false;

        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            
            // Leere Zeilen und Kommentare überspringen
            if (string.IsNullOrEmpty(trimmedLine) || 
                trimmedLine.StartsWith("--"))
                continue;

            // Erkenne den Start der SQL-Query (SELECT)
            if (!foundSelect && trimmedLine.ToUpperInvariant().StartsWith("SELECT"))
            {
                // Lines before the first SELECT line are dropped. Once it is found, every later
                // non-blank, non-comment line is kept until one ends with a semicolon.
                foundSelect = true;
            }

            // Nur SQL-Zeilen sammeln, die nach SELECT beginnen
            if (foundSelect)
            {
                sqlLines.Add(trimmedLine);
                
                // Stop bei Semikolon (Ende der SQL-Query)
                if (trimmedLine.EndsWith(";"))
                    break;
            }
        }

        // SQL-Query zusammensetzen
        if (!foundSelect)
        {
            // Fallback: Versuche SELECT zu finden
            sqlQuery = sqlQuery.Trim();
            // Fallback when no line starts with SELECT. For example, "Query: SELECT * FROM
            // Students" on one line is cut to begin at SELECT. If there is no SELECT anywhere
            // (index -1), the text stays unchanged and IsValidSelectQuery then rejects it.
            var selectIndex = sqlQuery.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
            if (selectIndex > 0)
            {
                sqlQuery = sqlQuery.Substring(selectIndex);
            }
        }
        else
        {
            // Joining with newlines keeps line breaks, so a trailing -- comment ends at its own
            // line and cannot swallow the following lines.
            sqlQuery = string.Join("\n", sqlLines);
        }

        return sqlQuery.Trim();
    }

    /// <summary>
    /// Applies three gates to the upper-cased text: it must start with SELECT, hold a single
    /// statement, and contain none of the listed keywords. The keyword check is a plain substring
    /// search over the whole text, so a match inside a literal or a longer word also rejects.
    /// </summary>
    private bool IsValidSelectQuery(string sqlQuery)
    {
        if (string.IsNullOrWhiteSpace(sqlQuery))
            return false;

        var trimmed = sqlQuery.Trim().ToUpperInvariant();

        if (!trimmed.StartsWith("SELECT"))
            return false;

        // Nur eine einzelne Anweisung zulassen (optional mit abschließendem Semikolon)
        if (!IsSingleStatement(trimmed))
            return false;

        // Prüfe auf gefährliche Keywords
        var dangerousKeywords = new[] { "DROP", "DELETE", "INSERT", "UPDATE", "ALTER", "CREATE", "TRUNCATE", "ATTACH", "DETACH", "PRAGMA" };
        return !dangerousKeywords.Any(keyword => trimmed.Contains(keyword));
    }

    /// <summary>
    /// Scans the upper-cased text, jumping over quoted names and literals, line comments and block
    /// comments. A semicolon is accepted only if nothing but whitespace follows it. For example,
    /// "SELECT ';' FROM T;" passes because the first semicolon is inside quotes, while "SELECT 1;
    /// SELECT 2" fails.
    /// </summary>
    private static bool IsSingleStatement(string sql)
    {
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '\'' || c == '"' || c == '`' || c == '[')
            {
                char close = c == '[' ? ']' : c;
                // Jumps to the matching closing character, and the loop's increment resumes after
                // it. An unterminated quote or bracket returns false.
                i = sql.IndexOf(close, i + 1);
                if (i < 0)
                    return false;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                // A line comment runs to the next newline. Without a newline, the rest of the text
                // is comment and it counts as one statement.
                i = sql.IndexOf('\n', i);
                if (i < 0)
                    break;
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (i < 0)
                    return false;
                i++;
            }
            else if (c == ';')
            {
                // A semicolon outside quotes and comments is valid only as the last non-whitespace
                // character.
                return string.IsNullOrWhiteSpace(sql.Substring(i + 1));
            }
        }
        return true;
    }
    
    /// <summary>
    /// Only the bus-station rule can reject; the DISTINCT rule merely logs. For example, "Welche
    /// Busstationen haben wir?" contains "busstation", so SQL lacking businfo, isbuschild or "is
    /// not null" returns false.
    /// </summary>
    private bool ValidateCommonPatterns(string sqlQuery, string userQuery)
    {
        var userQueryLower = userQuery.ToLowerInvariant();
        var sqlQueryLower = sqlQuery.ToLowerInvariant();
        
        // BusInfo-Validierung: Bei Busstation-Anfragen muss BusInfo verwendet werden
        if (userQueryLower.Contains("busstation") || (userQueryLower.Contains("bus") && userQueryLower.Contains("station")))
        {
            // Both columns are required, so a query that filters on BusInfo alone is still
            // rejected.
            if (!sqlQueryLower.Contains("businfo") || !sqlQueryLower.Contains("isbuschild"))
            {
                _logger.LogDebug("🚌 Bus-Station Query muss BusInfo und IsBusChild enthalten");
                return false;
            }
            
            if (!sqlQueryLower.Contains("is not null"))
            {
                _logger.LogDebug("🚌 Bus-Station Query sollte NULL-Check haben");
                return false;
            }
        }
        
        // Distinct-Validierung: Bei unique-Anfragen sollte DISTINCT verwendet werden
        if (userQueryLower.Contains("welche") && userQueryLower.Contains("haben") && 
            !sqlQueryLower.Contains("distinct") && !sqlQueryLower.Contains("group by"))
        {
            _logger.LogDebug("🔍 'Welche X haben wir' sollte DISTINCT oder GROUP BY verwenden");
            // Nur Hinweis, kein Fehler, da manchmal COUNT(*) ohne DISTINCT korrekt ist
        }
        
        // Any question outside the bus-station rule passes here.
        return true;
    }

    // Interne Response-Class für Ollama
    private class OllamaResponse
    {
        /// <summary>
        /// Matches the fields of Ollama's non-streaming generate reply. Only Response is returned
        /// to callers, while Model and Done appear in the debug log. The defaults keep missing
        /// string fields non-null.
        /// </summary>
        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; } = string.Empty;

        [JsonPropertyName("response")]
        public string Response { get; set; } = string.Empty;

        [JsonPropertyName("done")]
        public bool Done { get; set; }

        [JsonPropertyName("done_reason")]
        public string DoneReason { get; set; } = string.Empty;

        [JsonPropertyName("context")]
        public int[] Context { get; set; } = Array.Empty<int>();
    }
}
