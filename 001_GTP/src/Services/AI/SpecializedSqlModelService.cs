using GTP.Config;
using GTP.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GTP.Services.AI
{
    /// <summary>
    /// Service für spezialisierte SQL-Modelle (SQLCoder, DuckDB-NSQL)
    /// </summary>
    public class SpecializedSqlModelService : ISqlModelService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<SpecializedSqlModelService> _logger;
        private readonly IOllamaInstallationService _ollamaService;
        private readonly IConfigurationService _configurationService;
        
        private string _currentModel = "sqlcoder:7b";
        private readonly List<SqlModel> _availableModels = new()
        {
            new SqlModel 
            {
                Name = "sqlcoder:7b",
                DisplayName = "SQLCoder 7B ⭐ (Empfohlen)", 
                Description = "Speziell für SQL fine-tuned, übertrifft GPT-3.5-turbo bei SQL-Generierung",
                Size = "4.1 GB",
                Type = SqlModelType.SqlSpecialized
            },
            new SqlModel 
            {
                Name = "duckdb-nsql:7b",
                DisplayName = "DuckDB-NSQL 7B ⭐", 
                Description = "7B Text-to-SQL Modell von MotherDuck, unterstützt alle SQL-Statements",
                Size = "3.8 GB",
                Type = SqlModelType.SqlSpecialized
            }
        };

        public event EventHandler<string>? ModelChanged;

        public string CurrentModel => _currentModel;

        private const string OLLAMA_API_URL = "http://localhost:11434";
        private const string GENERATE_ENDPOINT = "/api/generate";

        public SpecializedSqlModelService(
            HttpClient httpClient, 
            ILogger<SpecializedSqlModelService> logger, 
            IOllamaInstallationService ollamaService,
            IConfigurationService configurationService)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _ollamaService = ollamaService ?? throw new ArgumentNullException(nameof(ollamaService));
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            
            // HttpClient für SQL-Generierung konfigurieren 
            _httpClient.Timeout = TimeSpan.FromMinutes(3); // SQL-Modelle können länger dauern
            
            // Lade das letzte gespeicherte SQL-Modell
            LoadSelectedModel();
        }

        /// <summary>
        /// Holt alle verfügbaren SQL-Modelle von Ollama
        /// </summary>
        public async Task<List<SqlModel>> GetAvailableModelsAsync()
        {
            _logger.LogDebug("🔍 Lade verfügbare SQL-Modelle...");

            // Prüfe welche Modelle installiert sind
            foreach (var model in _availableModels)
            {
                var isInstalled = await _ollamaService.IsModelAvailableAsync(model.Name);
                model.IsInstalled = isInstalled;
                
                _logger.LogDebug("📊 SQL-Modell {ModelName}: {Status}", 
                    model.Name, model.IsInstalled ? "Installiert" : "Nicht installiert");
            }

            return _availableModels.ToList();
        }

        /// <summary>
        /// Prüft ob ein bestimmtes SQL-Modell verfügbar ist
        /// </summary>
        public async Task<bool> IsModelAvailableAsync(string modelName)
        {
            return await _ollamaService.IsModelAvailableAsync(modelName);
        }

        /// <summary>
        /// Lädt ein SQL-Modell herunter
        /// </summary>
        public async Task<bool> DownloadModelAsync(string modelName, IProgress<InstallationProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("⬇️ Starte Download von SQL-Modell: {ModelName}", modelName);

            var model = _availableModels.FirstOrDefault(m => m.Name == modelName);
            if (model != null)
            {
                model.IsDownloading = true;
                model.DownloadProgress = 0;
            }

            try
            {
                var result = await _ollamaService.DownloadModelAsync(modelName, progress);
                
                if (model != null)
                {
                    model.IsDownloading = false;
                    model.IsInstalled = result.Success;
                    model.DownloadProgress = result.Success ? 100 : 0;
                }

                _logger.LogInformation("✅ SQL-Modell Download {Status}: {ModelName}", 
                    result.Success ? "erfolgreich" : "fehlgeschlagen", modelName);

                return result.Success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Fehler beim Download von SQL-Modell: {ModelName}", modelName);
                
                if (model != null)
                {
                    model.IsDownloading = false;
                    model.DownloadProgress = 0;
                }
                
                return false;
            }
        }

        /// <summary>
        /// Setzt das zu verwendende SQL-Modell
        /// </summary>
        public async Task SetModelAsync(string modelName)
        {
            if (_currentModel == modelName) return;

            _logger.LogInformation("🔄 Wechsle SQL-Modell: {OldModel} → {NewModel}", _currentModel, modelName);

            if (!await IsModelAvailableAsync(modelName))
            {
                _logger.LogWarning("⚠️ SQL-Modell nicht verfügbar: {ModelName}", modelName);
                throw new InvalidOperationException($"SQL-Modell '{modelName}' ist nicht verfügbar");
            }

            _currentModel = modelName;
            ModelChanged?.Invoke(this, modelName);
            
            // Speichere das Modell in der Konfiguration
            SaveSelectedModel();
            
            _logger.LogInformation("✅ SQL-Modell gewechselt zu: {ModelName}", modelName);
        }

        /// <summary>
        /// Generiert semantisches SQL mit dem spezialisierten SQL-Modell
        /// </summary>
        public async Task<string?> GenerateSqlAsync(string userQuery, string databaseSchema, CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("🎯 [SQL-MODELL] Generiere SQL mit spezialisiertem Modell '{Model}' für: {Query}", _currentModel, userQuery);

            try
            {
                var prompt = CreateSpecializedSqlPrompt(userQuery, databaseSchema);
                
                _logger.LogDebug("🔍 SQL-Prompt für spezialisiertes Modell:\n{Prompt}", prompt);

                var response = await SendOllamaRequestAsync(prompt, cancellationToken);
                
                if (string.IsNullOrWhiteSpace(response))
                {
                    _logger.LogWarning("⚠️ Spezialisiertes SQL-Modell hat leere Antwort generiert");
                    return null;
                }

                // Bereinige die SQL-Antwort
                var sql = CleanSqlQuery(response);
                
                _logger.LogDebug("🧹 SQL bereinigt: '{OriginalSql}' → '{CleanedSql}'", response, sql);

                // Validierung: Nur SELECT-Queries erlaubt
                if (IsValidSelectQuery(sql))
                {
                    _logger.LogInformation("✅ Spezialisiertes SQL-Modell generierte gültige SQL: {Sql}", sql);
                    return sql;
                }
                else
                {
                    _logger.LogWarning("❌ Spezialisiertes SQL-Modell generierte ungültige SQL: {Sql}", sql);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Fehler bei SQL-Generierung mit spezialisiertem Modell: {Model}", _currentModel);
                return null;
            }
        }

        /// <summary>
        /// Erstellt Prompt speziell für SQL-Modelle (ohne Tool-Calling)
        /// </summary>
        private string CreateSpecializedSqlPrompt(string userQuery, string databaseSchema)
        {
            if (_currentModel.StartsWith("sqlcoder"))
            {
                // SQLCoder hat ein spezifisches Format
                return $@"""
### Instructions:
Your task is to convert a question into a SQL query, given a SQLite database schema.
Adhere to these rules:
- **Deliberately go through the question and database schema word by word** to appropriately answer the question
- **Use Table Aliases** to prevent ambiguity. For example, `SELECT s.col1, o.col1 FROM Students s JOIN Offerings o ON s.id = o.id`.

### Input:
Generate a SQL query that answers the question `{userQuery}`.
This query will run on a database whose schema is represented in this string:
{databaseSchema}

-- GTP-Specific Semantic Mappings:
-- ""Buskinder"" / ""Bus"" → Students WHERE IsBusChild = 1
-- ""Ganztag"" → Students with Participations (JOIN required)
-- ""Montags"" → Offerings WHERE Day = 1 (NOT in Participations!)
-- Day field is ONLY in Offerings table, NEVER in Participations!

### Response:
Based on your instructions, here is the SQL query I have generated to answer the question `{userQuery}`:
```sql
""";
            }
            else
            {
                // Für andere SQL-Modelle verwende strukturierteres Prompt
                return $@"### Database Schema:
{databaseSchema}


### SEMANTIC MAPPINGS (GTP-Specific):
- ""Buskinder"" / ""Bus"" → Students WHERE IsBusChild = 1
- ""Ganztag"" / ""Ganztagsbetreuung"" → Students with Participations (JOIN required)
- ""Montags"" → Offerings WHERE Day = 1 (NOT in Participations!)
- ""Dienstags"" → Offerings WHERE Day = 2
- ""Mittwochs"" → Offerings WHERE Day = 3
- ""Donnerstags"" → Offerings WHERE Day = 4
- ""Freitags"" → Offerings WHERE Day = 5
- ""AG"" → Offerings WHERE OfferingType = 0
- ""Lernzeit"" → Offerings WHERE OfferingType = 1
- ""Mittagessen"" → Offerings WHERE OfferingType = 2
- ""Betreuung"" → Offerings WHERE OfferingType = 3
- ""Sonderpädagogisch"" → Students WHERE NeedsSpecialEducation = 1

### CRITICAL RULES:
- Day field is ONLY in Offerings table, NEVER in Participations!
- For weekday queries: Use Offerings table directly, NO JOIN with Participations
- For participation queries: JOIN Students → Participations → Offerings
- For bus queries: Use Students table only, check IsBusChild = 1

### Task:
Convert the following natural language question to a valid SQLite SELECT query.

### Question:
{userQuery}

### Few-Shot Examples:
Q: ""Was wird montags angeboten?""
A: SELECT DISTINCT o.Name, o.Acronym FROM Offerings o WHERE o.Day = 1 ORDER BY o.Name

Q: ""Welche Buskinder haben wir?""
A: SELECT s.FirstName, s.LastName, s.BusInfo FROM Students s WHERE s.IsBusChild = 1 AND s.BusInfo IS NOT NULL ORDER BY s.LastName

Q: ""Welche Kinder sind im Ganztag?""
A: SELECT DISTINCT s.FirstName, s.LastName FROM Students s JOIN Participations p ON s.Id = p.Student_Id ORDER BY s.LastName

Q: ""Was wird montags und donnerstags angeboten?""
A: SELECT DISTINCT o.Name, o.Acronym FROM Offerings o WHERE o.Day IN (1, 4) ORDER BY o.Name

### Instructions:
- Generate ONLY the SQL query, no explanations
- Use proper SQLite syntax and the semantic mappings above
- Follow the patterns from the examples above
- Use appropriate JOINs when needed (but avoid unnecessary JOINs!)
- Include ORDER BY for better results
- Use DISTINCT when appropriate

### SQL Query:";
            }
        }

        /// <summary>
        /// Sendet Request an Ollama für SQL-Generierung
        /// </summary>
        private async Task<string?> SendOllamaRequestAsync(string prompt, CancellationToken cancellationToken)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromMinutes(2)); // Für spezialisierte SQL-Modelle

            var startTime = DateTime.UtcNow;

            try
            {
                var requestData = new
                {
                    model = _currentModel,
                    prompt = prompt,
                    stream = false,
                    options = new
                    {
                        temperature = 0.0f, // Deterministisch für SQL
                        top_p = 0.1f,       // Fokussiert
                        top_k = 1,
                        num_predict = 200,  // Genug für komplexe Queries
                        stop = new[] { "\n\n", "###", "Question:", "Schema:" }
                    }
                };

                var jsonContent = JsonSerializer.Serialize(requestData);
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                _logger.LogDebug("🌐 Sende HTTP-Request an Ollama mit SQL-Modell: {Model}", _currentModel);
                
                var httpResponse = await _httpClient.PostAsync($"{OLLAMA_API_URL}{GENERATE_ENDPOINT}", content, cts.Token);
                httpResponse.EnsureSuccessStatusCode();

                var responseContent = await httpResponse.Content.ReadAsStringAsync(cts.Token);
                var duration = DateTime.UtcNow - startTime;
                
                _logger.LogDebug("⏱️ HTTP-Request dauerte: {Duration}ms", duration.TotalMilliseconds);
                _logger.LogDebug("📥 Ollama JSON Response: {Response}", 
                    responseContent.Length > 500 ? responseContent.Substring(0, 500) + "..." : responseContent);

                var response = JsonSerializer.Deserialize<OllamaResponse>(responseContent);
                if (response?.Response != null)
                {
                    _logger.LogDebug("🔍 Deserialisiert - Model: {Model}, Done: {Done}, Response: '{Response}'", 
                        response.Model, response.Done, 
                        response.Response.Length > 200 ? response.Response.Substring(0, 200) + "..." : response.Response);
                    return response.Response;
                }
                else
                {
                    _logger.LogWarning("⚠️ Ollama Response ist null oder leer");
                    return null;
                }
            }
            catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
            {
                var duration = DateTime.UtcNow - startTime;
                _logger.LogWarning("⏰ Ollama SQL-Request Timeout nach {Duration}ms", duration.TotalMilliseconds);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Fehler bei Ollama SQL-Request");
                return null;
            }
        }

        /// <summary>
        /// Bereinigt generierte SQL-Query
        /// </summary>
        private string CleanSqlQuery(string sqlQuery)
        {
            if (string.IsNullOrWhiteSpace(sqlQuery))
                return string.Empty;

            // Entferne Markdown Code-Blöcke
            sqlQuery = sqlQuery.Replace("```sql", "").Replace("```", "");

            // Entferne häufige Prefixes
            sqlQuery = sqlQuery.Replace("SQL Query:", "").Replace("Query:", "");

            // Trimme Whitespace und entferne leere Zeilen und Kommentare
            var lines = sqlQuery.Split('\n', StringSplitOptions.None);
            var cleanLines = new List<string>();
            bool foundSelect = false;

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine) || 
                    trimmedLine.StartsWith("--") || 
                    trimmedLine.StartsWith("#") ||
                    trimmedLine.StartsWith("/*"))
                    continue;
                
                // Sobald wir SELECT finden, nehmen wir alle folgenden Zeilen bis wir einen natürlichen Abschluss haben
                if (!foundSelect && trimmedLine.ToUpperInvariant().StartsWith("SELECT"))
                {
                    foundSelect = true;
                }
                
                if (foundSelect)
                {
                    cleanLines.Add(trimmedLine);
                    
                    // Stoppe wenn wir eine natürliche SQL-Query-Ende gefunden haben
                    if (trimmedLine.EndsWith(";"))
                        break;
                }
            }

            // Falls wir keine SELECT-Zeile gefunden haben, gib den gesamten Inhalt zurück (vielleicht ist es auf einer Zeile)
            if (!foundSelect)
            {
                return sqlQuery.Trim();
            }

            // Mit Zeilenumbrüchen verbinden, damit ein Kommentar am Zeilenende nicht die folgenden Zeilen verschluckt
            return string.Join("\n", cleanLines).Trim();
        }

        /// <summary>
        /// Validiert, dass die SQL-Query eine sichere SELECT-Query ist
        /// </summary>
        private bool IsValidSelectQuery(string sqlQuery)
        {
            if (string.IsNullOrWhiteSpace(sqlQuery))
                return false;

            var upperQuery = sqlQuery.ToUpperInvariant().Trim();

            // Muss mit SELECT beginnen
            if (!upperQuery.StartsWith("SELECT"))
                return false;

            // Verbiete gefährliche Operationen
            var forbiddenKeywords = new[] { "DROP", "DELETE", "INSERT", "UPDATE", "ALTER", "CREATE", "TRUNCATE" };
            if (forbiddenKeywords.Any(keyword => upperQuery.Contains(keyword)))
                return false;

            // Erlaube grundlegende SELECT-Queries, auch ohne FROM für einfache Tests
            if (!upperQuery.Contains("FROM") && !upperQuery.Contains("SELECT 1") && !upperQuery.Contains("SELECT COUNT"))
                return false;

            return true;
        }

        /// <summary>
        /// Lädt das zuletzt ausgewählte SQL-Modell aus der Konfiguration
        /// </summary>
        private void LoadSelectedModel()
        {
            try
            {
                var savedModelName = _configurationService.Configuration.SelectedSqlModel;
                
                _logger.LogDebug("🔍 Prüfe gespeichertes SQL-Modell: '{SavedModel}'", savedModelName ?? "null");
                
                if (!string.IsNullOrEmpty(savedModelName) && 
                    _availableModels.Any(m => m.Name == savedModelName))
                {
                    _currentModel = savedModelName;
                    _logger.LogInformation("📥 Gültiges SQL-Modell aus Konfiguration geladen: {ModelName}", savedModelName);
                }
                else
                {
                    // Standard-Modell setzen falls kein gültiges Modell geladen wurde
                    _currentModel = "sqlcoder:7b";
                    
                    // Speichere das aktuelle Modell sofort in der Konfiguration
                    _configurationService.Configuration.SelectedSqlModel = _currentModel;
                    _configurationService.SaveConfiguration();
                    
                    if (!string.IsNullOrEmpty(savedModelName))
                    {
                        _logger.LogWarning("⚠️ Ungültiges SQL-Modell '{InvalidModel}' durch Standard '{ValidModel}' ersetzt", 
                            savedModelName, _currentModel);
                    }
                    else
                    {
                        _logger.LogInformation("🎯 Standard-SQL-Modell gesetzt und gespeichert: {ModelName}", _currentModel);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Fehler beim Laden des gespeicherten SQL-Modells");
                // Fallback zum Standard-Modell
                _currentModel = "sqlcoder:7b";
                
                try
                {
                    // Versuche Standard-Modell zu speichern
                    _configurationService.Configuration.SelectedSqlModel = _currentModel;
                    _configurationService.SaveConfiguration();
                }
                catch (Exception saveEx)
                {
                    _logger.LogError(saveEx, "❌ Fehler beim Speichern des Fallback-SQL-Modells");
                }
            }
        }
        
        /// <summary>
        /// Speichert das aktuell ausgewählte SQL-Modell in der Konfiguration
        /// </summary>
        private void SaveSelectedModel()
        {
            try
            {
                _configurationService.Configuration.SelectedSqlModel = _currentModel;
                _configurationService.SaveConfiguration();
                _logger.LogInformation("💾 [CONFIG] SQL-Modell-Einstellungen gespeichert: {ModelName}", _currentModel);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ Fehler beim Speichern der SQL-Modell-Einstellungen");
            }
        }

        /// <summary>
        /// Response-Model für Ollama API
        /// </summary>
        private class OllamaResponse
        {
            [JsonPropertyName("model")]
            public string? Model { get; set; }

            [JsonPropertyName("created_at")]
            public DateTime CreatedAt { get; set; }

            [JsonPropertyName("response")]
            public string? Response { get; set; }

            [JsonPropertyName("done")]
            public bool Done { get; set; }

            [JsonPropertyName("done_reason")]
            public string? DoneReason { get; set; }

            [JsonPropertyName("context")]
            public int[]? Context { get; set; }
        }
    }
}
