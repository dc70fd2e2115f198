/*
 * Connects the desktop app to a remote parent-app server over relative REST paths. It publishes
 * weekly and ad-hoc offerings with student registration codes, reads back parent selections, codes
 * and statistics, pushes local assignments, syncs configuration, retracts server data and manages
 * the daily selection history. The constructor derives an API key from the licence data, makes the
 * base address end with a slash and adds the key as a default header, and every later request
 * relies on that state. Most methods send one request, check the status and read JSON, often as
 * Dictionary<string, object> whose values arrive as JsonElement. On success some write timestamps
 * back through an optional IDataService, and on failure they either return a failed result or
 * rethrow.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GTP.Entities;
using GTP.Services;
using GTP.Types;
using GTP.Config;
using GTP.Models;
using GTP.Licence;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace GTP.Services.OnlineParentApp
{
    /// <summary>
    /// Holds a single HttpClient whose BaseAddress and default header are set in the constructor.
    /// The constructor must therefore run before that client sends any request, because HttpClient
    /// refuses BaseAddress changes after its first request.
    /// </summary>
    public class OnlineParentAppApiClient
    {
        /// <summary>
        /// Receives the relative request paths used below. It also carries the X-API-Key header
        /// that the constructor adds as a default, so every request sends the key.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<OnlineParentAppApiClient> _logger;
        /// <summary>
        /// Kept so that Configuration can read the current settings at call time rather than a
        /// snapshot taken in the constructor.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Computed once in the constructor from the licence owner; later licence changes do not
        /// affect an existing instance.
        /// </summary>
        private readonly string _apiKey;
        /// <summary>
        /// Re-read on every access, so SyncConfigurationAsync sends whatever settings are current
        /// when it runs. The API key and base URL, by contrast, stay fixed from construction.
        /// </summary>
        private Configuration Configuration => _configurationService.Configuration;

        /// <summary>
        /// Exposes the derived key, which is the same value sent in the X-API-Key header.
        /// </summary>
        public string ApiKey => _apiKey;

        /// <summary>
        /// Returns the base address including the trailing slash added in the constructor, or null
        /// if the client or its address is null. GetAdHocPosterUrlAsync trims that slash before
        /// appending its own path.
        /// </summary>
        public string BaseUrl => _httpClient?.BaseAddress?.ToString();

        /// <summary>
        /// The order inside matters: the key is generated first, and GenerateApiKeyFromLicense
        /// rethrows on failure, so a bad licence setup aborts construction before the client is
        /// touched. When the configured URL is null, a fixed fallback address is used instead.
        /// </summary>
        public OnlineParentAppApiClient(
            HttpClient httpClient,
            ILogger<OnlineParentAppApiClient> logger,
            IConfigurationService configurationService)
        {
            _httpClient = httpClient;
            _logger = logger;
            _configurationService = configurationService;

            // API-Key aus der Lizenz generieren
            var config = configurationService.Configuration;
            // Uses LicenceKey only as a way to look up the owner when LicenceOwner is empty; the
            // key itself is built from the owner name alone.
            _apiKey = GenerateApiKeyFromLicense(config.LicenceKey, config.LicenceOwner);

            // BaseUrl aus Konfiguration laden und Sicherheit für Path sicherstellen
            var baseUrl = config.OnlineParentAppUrl ?? "https://parent-app.example/online";

            // WICHTIG: BaseAddress MUSS mit "/" enden, damit relative URIs korrekt aufgelöst werden
            if (!baseUrl.EndsWith("/"))
            {
                // Relative URIs replace the last path segment of a base without a trailing slash.
                // For a base path of /online, "api/stats" would resolve to /api/stats; after this
                // line the base is /online/, so it resolves to /online/api/stats.
                baseUrl += "/";
            }

            // The Uri constructor throws on a relative or malformed string, so an invalid
            // configured URL makes the whole client fail to construct.
            _httpClient.BaseAddress = new Uri(baseUrl);

            // Added once per instance, after which HttpClient attaches it to every request,
            // including the HttpRequestMessage built in SyncConfigurationAsync.
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", _apiKey);

            // Log-Ausgaben für Debugging
            _logger.LogInformation("=== OnlineParentAppApiClient Initialisiert ===");
            // Logs the resolved address in three forms so a wrong path can be spotted. For the
            // key, only its length is written (0 when null), not the key itself.
            _logger.LogInformation("BaseAddress: {BaseAddress}", _httpClient.BaseAddress);
            _logger.LogInformation("BaseAddress.AbsolutePath: {AbsolutePath}", _httpClient.BaseAddress.AbsolutePath);
            _logger.LogInformation("BaseAddress.AbsoluteUri: {AbsoluteUri}", _httpClient.BaseAddress.AbsoluteUri);
            _logger.LogInformation("API-Key gesetzt: {ApiKeyLength} Zeichen", _apiKey?.Length ?? 0);
            _logger.LogInformation("OnlineParentAppUrl aus Config: {Url}", config.OnlineParentAppUrl);
            _logger.LogInformation("==========================================");
        }

        /// <summary>
        /// Maps the offerings and the students that have codes to DTOs and adds school class names
        /// and display labels. It posts everything in one request, parses the server's sync
        /// counters, then stamps OnlinePublishedAt locally. Every failure, including a null list,
        /// ends in a PublishOfferingsResult with Success false rather than an exception.
        /// </summary>
        public async Task<PublishOfferingsResult> PublishOfferingsAsync(List<Offering> offerings, List<Student> students, IDataService dataService = null)
        {
            // Inside the mapping, a teacher's FullName is used unless it is blank, then Name, and
            // null when there is no teacher. A MaxParticipants of 0 or less becomes null, so 0
            // means unlimited while 12 stays 12. A missing class link collection becomes an empty
            // id list.
            try
            {
                // offerings and students must not be null: the Count calls here would throw, and
                // the outer catch would return a failed result before any request is sent.
                _logger.LogInformation("Veröffentliche {OfferingCount} Angebote und {ChildCount} Codes",
                    offerings.Count, students.Count);

                // Offerings zu DTOs konvertieren
                var offeringDtos = offerings.ConvertAll(o => new PublishedOfferingDto
                {
                    ExternalId = o.Id,
                    Acronym = o.Acronym,
                    Name = o.Name,
                    DayOfWeek = (int)o.Day,
                    OfferingType = (int)o.OfferingType, // NEU: OfferingType hinzufügen
                    TeacherName = !string.IsNullOrWhiteSpace(o.Teacher?.FullName)
                                    ? o.Teacher.FullName
                                    : o.Teacher?.Name,
                    MaxParticipants = o.MaxParticipants.HasValue && o.MaxParticipants.Value > 0
                        ? o.MaxParticipants.Value
                        : null,
                    FullDay = o.FullDay,
                    AllowedSchoolClassIds = o.OfferingSchoolClasses?
                        .Select(osc => osc.SchoolClassId)
                        .ToList() ?? new List<int>(),
                    AdditionalInformation = o.AdditionalInformation,
                    Room = o.Room,
                    StartTime = o.StartTime,
                    EndTime = o.EndTime
                });


                // Students zu Codes konvertieren
                var studentCodeDtos = students
                    .Where(s => !String.IsNullOrEmpty(s.OnlineRegistrationCode))
                    .Select(s => new StudentCodeDto
                    {
                        Code = s.OnlineRegistrationCode,
                        ExternalStudentId = s.Id
                    })
                    .ToList();

                // SchoolClass Names für Serverseitige Filterung
                var schoolClasses = dataService != null ? await dataService.GetAllSchoolClassesAsync() : null;
                // Without a dataService an empty map is sent. ToDictionary throws on two classes
                // with the same Id, and the catch then aborts the whole publish.
                var schoolClassNames = schoolClasses?.ToDictionary(sc => sc.Id, sc => sc.Name) ?? new Dictionary<int, string>();

                // Labels der OfferingTypes lesen
                var groupUntil13Label = "Betreuung"; // Fallback
                // These German defaults are sent when the label service cannot be reached, so the
                // server always receives a label for each of the four offering types.
                var lunchLabel = "Mittagessen"; // Fallback
                var learnTimeLabel = "Lernzeit"; // Fallback
                var agLabel = "AG-Angebot"; // Fallback

                // Kept in its own try so a failing label lookup only logs a warning. The publish
                // then goes on with the fallback labels instead of aborting.
                try
                {
                    // Application.Current is null outside a running WPF application, and
                    // GetService returns null for an unregistered type. Both cases leave
                    // labelService null and keep the fallbacks.
                    var labelService = (System.Windows.Application.Current as App)?.ServiceProvider
                        ?.GetService(typeof(OfferingTypeLabelService)) as OfferingTypeLabelService;
                    if (labelService != null)
                    {
                        groupUntil13Label = labelService.GetLabel(OfferingType.GROUP_UNTIL_13);
                        lunchLabel = labelService.GetLabel(OfferingType.LUNCH);
                        learnTimeLabel = labelService.GetLabel(OfferingType.LEARN_TIME);
                        agLabel = labelService.GetLabel(OfferingType.AG);
                    }
                }
                catch (Exception labelEx)
                {
                    _logger.LogWarning(labelEx, "Konnte OfferingType-Labels nicht laden - verwende Fallback-Werte");
                }

                // An Server senden
                var publishRequest = new PublishRequestDto
                {
                    Offerings = offeringDtos,
                    StudentCodes = studentCodeDtos,
                    SchoolClassNames = schoolClassNames,
                    GroupUntil13Label = groupUntil13Label,
                    LunchLabel = lunchLabel,
                    LearnTimeLabel = learnTimeLabel,
                    AgLabel = agLabel
                };


                // The path is resolved against BaseAddress. PostAsJsonAsync uses the web
                // serializer defaults, so the DTO properties go out in camelCase.
                var response = await _httpClient.PostAsJsonAsync("api/offerings/publish", publishRequest);

                if (response.IsSuccessStatusCode)
                {
                    // With object as the value type, System.Text.Json stores each value as a
                    // JsonElement, which is why the checks below test for JsonElement before
                    // reading. A JSON null body makes result null, and the ContainsKey call then
                    // throws into the catch.
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    _logger.LogInformation("Angebote und Codes erfolgreich synchronisiert");

                    // NEU: Sync-Statistiken parsen
                    var offeringSyncStats = new OfferingSyncStats();
                    // The dictionary uses ordinal, case-sensitive keys, so the server must send
                    // exactly "offerings". If it is missing, all four counters stay 0.
                    if (result.ContainsKey("offerings"))
                    {
                        var statsObj = result["offerings"];
                        if (statsObj is JsonElement offeringsJson)
                        {
                            // GetProperty throws when a counter is absent, and GetInt32 throws
                            // when it is not a whole number. Either exception reaches the outer
                            // catch, so the method reports failure even though the server accepted
                            // the data.
                            offeringSyncStats.Added = offeringsJson.GetProperty("added").GetInt32();
                            offeringSyncStats.Updated = offeringsJson.GetProperty("updated").GetInt32();
                            offeringSyncStats.Deleted = offeringsJson.GetProperty("deleted").GetInt32();
                            offeringSyncStats.Unchanged = offeringsJson.GetProperty("unchanged").GetInt32();
                        }
                    }

                    // OnlinePublishedAt für alle Angebote setzen
                    if (dataService != null && offerings.Count > 0)
                    {
                        // One timestamp taken before the loop, so all offerings in this publish
                        // carry the identical local time.
                        var now = DateTime.Now;
                        foreach (var offering in offerings)
                        {
                            offering.OnlinePublishedAt = now;
                        }
                        // Runs only after the server confirmed success, so a failed publish leaves
                        // the stored timestamps untouched. If this update throws, the catch
                        // reports failure although the server already holds the data.
                        await dataService.UpdateOfferingsAsync(offerings);
                        _logger.LogInformation("OnlinePublishedAt aktualisiert für {Count} Angebote", offerings.Count);
                    }

                    // Count is the number of offerings sent, not the number the server added.
                    // StudentCodesCount counts only students with a code, so 30 students of whom
                    // 25 have codes give 25.
                    return new PublishOfferingsResult
                    {
                        Success = true,
                        Message = BuildSyncMessage(offeringSyncStats, studentCodeDtos.Count()),
                        Count = offerings.Count,
                        StudentCodesCount = studentCodeDtos.Count(),
                        OfferingSyncStats = offeringSyncStats
                    };
                }
                else
                {
                    // The server's error body goes only to the log; the user-facing message
                    // carries just the status code.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Veröffentlichen: {Error}", errorContent);
                    return new PublishOfferingsResult
                    {
                        Success = false,
                        Message = $"Fehler beim Veröffentlichen: {response.StatusCode}",
                        Count = 0
                    };
                }
            }
            catch (Exception ex)
            {
                // Catches network errors, mapping and parsing errors, and exceptions from
                // dataService alike, and turns them into a failed result with the exception text.
                _logger.LogError(ex, "Fehler beim Veröffentlichen der Angebote");
                return new PublishOfferingsResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message,
                    Count = 0
                };
            }
        }

        /// <summary>
        /// Returns an empty list on a non-success status, on a JSON null body and on any exception.
        /// Callers therefore cannot tell "no selections yet" from a failed call.
        /// </summary>
        public async Task<List<ParentSelectionDto>> GetParentSelectionsAsync()
        {
            try
            {
                _logger.LogInformation("Rufe Eltern-Auswahlen ab");

                var response = await _httpClient.GetAsync("api/selections");

                if (response.IsSuccessStatusCode)
                {
                    var selections = await response.Content.ReadFromJsonAsync<List<ParentSelectionDto>>();
                    _logger.LogInformation("{Count} Eltern-Auswahlen abgerufen", selections?.Count ?? 0);
                    // A body of JSON null deserialises to null, so it is replaced with an empty
                    // list here.
                    return selections ?? new List<ParentSelectionDto>();
                }
                else
                {
                    _logger.LogError("Fehler beim Abrufen der Auswahlen: {StatusCode}", response.StatusCode);
                    return new List<ParentSelectionDto>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der Eltern-Auswahlen");
                return new List<ParentSelectionDto>();
            }
        }

        /// <summary>
        /// Sends locally made assignments so the server can store them. The server's own counters
        /// and Success flag are passed back unchanged.
        /// </summary>
        public async Task<PushSelectionsResult> PushLocalSelectionsAsync(List<ParentSelectionDto> selections)
        {
            try
            {
                _logger.LogInformation("Übertrage {Count} lokale Zuweisungen auf den Server", selections?.Count ?? 0);

                // A null input becomes an empty JSON array. Anonymous members give explicit
                // camelCase names, and a null SelectedOfferingIds is sent as [] so the server
                // never sees null for a student.
                var payload = (selections ?? new List<ParentSelectionDto>())
                    .Select(s => new { studentCode = s.StudentCode, selectedOfferingIds = s.SelectedOfferingIds ?? new List<int>() })
                    .ToList();

                var response = await _httpClient.PostAsJsonAsync("api/selections/push", payload);

                if (response.IsSuccessStatusCode)
                {
                    // Passing explicit options replaces the web defaults, so case-insensitive
                    // matching is set here so that camelCase JSON still fills the result's
                    // properties.
                    var result = await response.Content.ReadFromJsonAsync<PushSelectionsResult>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A successful status with a JSON null body is treated as a failure, with a
                    // message of its own.
                    if (result == null)
                    {
                        return new PushSelectionsResult { Success = false, Message = "Der Server hat keine Antwort geliefert." };
                    }
                    _logger.LogInformation("Lokale Zuweisungen übertragen: gespeichert={Saved}, neu={Created}, überschrieben={Updated}, übersprungen={Skipped}",
                        result.Saved, result.Created, result.Updated, result.Skipped);
                    // Returned as the server sent it, so Success and Message come from the server
                    // rather than from this client.
                    return result;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Übertragen lokaler Zuweisungen: {Status} {Error}", response.StatusCode, errorContent);
                    return new PushSelectionsResult { Success = false, Message = $"Die Übertragung ist fehlgeschlagen ({response.StatusCode})." };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Übertragen lokaler Zuweisungen");
                return new PushSelectionsResult { Success = false, Message = "Fehler: " + ex.Message };
            }
        }

        /// <summary>
        /// Fetches the codes the server already holds as plain strings. It returns an empty list on
        /// error, on a JSON null body or on an exception, so an empty result does not prove the
        /// server has no codes.
        /// </summary>
        public async Task<List<string>> GetRegisteredCodesAsync()
        {
            try
            {
                _logger.LogInformation("Rufe registrierte Codes ab");

                var response = await _httpClient.GetAsync("api/students/codes");

                if (response.IsSuccessStatusCode)
                {
                    var codes = await response.Content.ReadFromJsonAsync<List<string>>();
                    _logger.LogInformation("{Count} registrierte Codes abgerufen", codes?.Count ?? 0);
                    return codes ?? new List<string>();
                }
                else
                {
                    _logger.LogError("Fehler beim Abrufen der Codes: {StatusCode}", response.StatusCode);
                    return new List<string>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der registrierten Codes");
                return new List<string>();
            }
        }

        /// <summary>
        /// Uploads only the registration codes, without offerings, and stamps
        /// OnlineRegistrationUploadedAt on the students whose codes were sent. A null students list
        /// throws at the log call and ends in the catch's failed result.
        /// </summary>
        public async Task<PublishOfferingsResult> RegisterStudentCodesAsync(List<Student> students, IDataService dataService = null)
        {
            try
            {
                _logger.LogInformation("Registriere {Count} Codes", students.Count);

                // Students zu Codes konvertieren
                var studentCodeDtos = students
                    .Where(s => !String.IsNullOrEmpty(s.OnlineRegistrationCode))
                    .Select(s => new StudentCodeDto
                    {
                        Code = s.OnlineRegistrationCode,
                        ExternalStudentId = s.Id
                    })
                    .ToList();

                // With no student carrying a code, this returns a failure without contacting the
                // server, and no timestamps change.
                if (studentCodeDtos.Count == 0)
                {
                    return new PublishOfferingsResult
                    {
                        Success = false,
                        Message = "Keine Codes zum Registrieren vorhanden",
                        StudentCodesCount = 0
                    };
                }

                // Unlike the publish call, this one posts the bare array of code DTOs, not a
                // wrapper object.
                var response = await _httpClient.PostAsJsonAsync("api/students/register", studentCodeDtos);

                if (response.IsSuccessStatusCode)
                {
                    // The body must still parse as a JSON object. Otherwise the exception reaches
                    // the catch, and the method reports failure although the server answered with
                    // success.
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    _logger.LogInformation("Codes erfolgreich registriert");

                    // OnlineRegistrationUploadedAt für alle Kinder mit Codes setzen
                    if (dataService != null)
                    {
                        var now = DateTime.Now;
                        // Uses the same non-empty-code filter as the DTO list, so exactly the
                        // students whose codes were uploaded get the timestamp.
                        var uploaded = students.Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode)).ToList();
                        foreach (var student in uploaded)
                        {
                            student.OnlineRegistrationUploadedAt = now;
                        }
                        // Runs after server success. If it throws, the catch returns a failure
                        // even though the codes are registered on the server.
                        await dataService.UpdateStudentOnlineRegistrationFieldsAsync(uploaded);
                        _logger.LogInformation("OnlineRegistrationUploadedAt aktualisiert für {Count} Kinder", uploaded.Count);
                    }

                    // Both counts come from the local DTO list; the server's response body is not
                    // consulted.
                    return new PublishOfferingsResult
                    {
                        Success = true,
                        Message = $"Erfolgreich registriert: {studentCodeDtos.Count()} Codes",
                        StudentCodesCount = studentCodeDtos.Count()
                    };
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Registrieren: {Error}", errorContent);
                    return new PublishOfferingsResult
                    {
                        Success = false,
                        Message = $"Fehler beim Registrieren: {response.StatusCode}",
                        StudentCodesCount = 0
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Registrieren der Codes");
                return new PublishOfferingsResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message,
                    StudentCodesCount = 0
                };
            }
        }

        /// <summary>
        /// Returns an empty list on a non-success status. Unlike the methods above, it rethrows
        /// exceptions, so callers must handle network or parse errors themselves.
        /// </summary>
        public async Task<List<PublishedOfferingWithStatsDto>> GetPublishedOfferingsWithStatsAsync()
        {
            try
            {
                _logger.LogInformation("Rufe veröffentlichte Angebote mit Statistiken ab");

                var response = await _httpClient.GetAsync("api/offerings/stats");

                if (response.IsSuccessStatusCode)
                {
                    var offerings = await response.Content.ReadFromJsonAsync<List<PublishedOfferingWithStatsDto>>();
                    _logger.LogInformation("{Count} Angebote mit Statistiken abgerufen", offerings?.Count ?? 0);
                    return offerings ?? new List<PublishedOfferingWithStatsDto>();
                }
                else
                {
                    _logger.LogError("Fehler beim Abrufen der Angebote: {StatusCode}", response.StatusCode);
                    return new List<PublishedOfferingWithStatsDto>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der veröffentlichten Angebote");
                throw;
            }
        }

        /// <summary>
        /// Returns null both on a non-success status and on an exception, and only the exception is
        /// logged. A JSON null body also yields null.
        /// </summary>
        public async Task<ServerStatsDto> GetStatsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("api/stats");

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<ServerStatsDto>();
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der Statistiken");
                return null;
            }
        }

        /// <summary>
        /// The server wraps the settings under a "configuration" key. The method returns null when
        /// that key is missing, when the status is not success, or when anything throws, so null
        /// alone does not say which case occurred.
        /// </summary>
        public async Task<OnlineParentAppConfigurationDto> GetServerConfigurationAsync()
        {
            try
            {
                _logger.LogInformation("Rufe aktuelle Server-Configuration ab");

                var response = await _httpClient.GetAsync("api/configuration");
                if (response.IsSuccessStatusCode)
                {
                    var configWrapper = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();

                    // A JSON null body makes configWrapper null, so this call throws and the catch
                    // returns null.
                    if (configWrapper.ContainsKey("configuration"))
                    {
                        var configJson = configWrapper["configuration"];
                        if (configJson is JsonElement jsonElement)
                        {
                            // The wrapped value is a JsonElement. Its raw text is deserialised a
                            // second time, case-insensitively, so camelCase server names still
                            // fill the DTO's properties.
                            var config = JsonSerializer.Deserialize<OnlineParentAppConfigurationDto>(
                                jsonElement.GetRawText(),
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            _logger.LogInformation("Server-Configuration erfolgreich abgerufen");
                            return config;
                        }
                    }

                    _logger.LogWarning("Keine Configuration im Response gefunden");
                    return null;
                }
                else
                {
                    _logger.LogWarning("Fehler beim Abrufen der Server-Configuration: {StatusCode}", response.StatusCode);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der Server-Configuration");
                return null;
            }
        }

        /// <summary>
        /// Sends the current local settings to the server and reports whether the server changed
        /// anything. Success true with Updated false means the server accepted the settings but saw
        /// no difference.
        /// </summary>
        public async Task<ConfigurationSyncResult> SyncConfigurationAsync()
        {
            try
            {
                _logger.LogInformation("Synchronisiere Configuration mit Server");

                // Reads Configuration at call time, so changes saved since construction are
                // included.
                var config = OnlineParentAppConfigurationDto.FromConfiguration(Configuration);

                // DEBUG: Logge die Config VOR dem Senden
                _logger.LogInformation("Sende Configuration: ShowTimes={ShowTimes}, ShowRooms={ShowRooms}, ShowTeachers={ShowTeachers}, AllowGaps={AllowGaps}",
                    config.ShowOfferingTimes, config.ShowOfferingRooms, config.ShowOfferingTeachers, config.AllowGapsInSelection);

                // Config als JSON im Header (UTF-8 safe!)
                var json = JsonSerializer.Serialize(config);
                _logger.LogInformation("Configuration JSON: {Json}", json);

                // The request has no body; the settings travel only in the X-Configuration header
                // added below.
                var request = new HttpRequestMessage(HttpMethod.Post, "api/configuration/sync");
                // Headers.Add validates the value and throws on a format it rejects, and the catch
                // then returns a failed result.
                request.Headers.Add("X-Configuration", json); // ASCII-safe!

                // Debug: Log die vollständige URL
                var fullUrl = new Uri(_httpClient.BaseAddress, request.RequestUri);
                // The full URL built above is for logging only. SendAsync resolves the relative
                // RequestUri against BaseAddress in the same way.
                _logger.LogInformation("=== REQUEST DEBUG ===");
                _logger.LogInformation("Full URL: {FullUrl}", fullUrl);
                _logger.LogInformation("BaseAddress: {BaseAddress}", _httpClient.BaseAddress);
                _logger.LogInformation("RequestUri: {RequestUri}", request.RequestUri);
                _logger.LogInformation("Method: {Method}", request.Method);
                _logger.LogInformation("====================");

                // The default X-API-Key header is added by HttpClient here as well, even though
                // the request message was built by hand.
                var response = await _httpClient.SendAsync(request);

                // DEBUG: Logge Response Code
                _logger.LogInformation("Response Status: {StatusCode}", response.StatusCode);

                if (response.IsSuccessStatusCode)
                {
                    // A JSON null body makes result null, and the ContainsKey below then throws
                    // into the catch.
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();

                    // Stays false when the server omits "updated". GetBoolean throws if the value
                    // is not true or false, and the method then ends in the catch.
                    var updated = false;
                    if (result.ContainsKey("updated"))
                    {
                        var updatedObj = result["updated"];
                        if (updatedObj is JsonElement jsonElement)
                        {
                            updated = jsonElement.GetBoolean();
                        }
                    }

                    // Used when the server sends no "message". GetString returns null for a JSON
                    // null, which would leave message null.
                    var message = "Configuration unverändert";
                    if (result.ContainsKey("message"))
                    {
                        var msgObj = result["message"];
                        if (msgObj is JsonElement jsonElement)
                        {
                            message = jsonElement.GetString();
                        }
                    }

                    _logger.LogInformation("Configuration synchronisiert: {Message}", message);

                    // Success only reflects that the call went through; Updated carries the
                    // server's answer about changes.
                    return new ConfigurationSyncResult
                    {
                        Success = true,
                        Updated = updated,
                        Message = message
                    };
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Synchronisieren: {Error}", errorContent);
                    return new ConfigurationSyncResult
                    {
                        Success = false,
                        Updated = false,
                        Message = $"Fehler: {response.StatusCode}"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Synchronisieren der Configuration");
                return new ConfigurationSyncResult
                {
                    Success = false,
                    Updated = false,
                    Message = "Fehler: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Deletes all parent selections on the server and, when asked, the student codes too. When
        /// both dataService and students are given, it then clears OnlineRegistrationUploadedAt for
        /// every student passed.
        /// </summary>
        public async Task<RetractAllResult> RetractAllSelectionsAsync(bool includeStudentCodes, IDataService dataService = null, List<Student> students = null)
        {
            try
            {
                _logger.LogInformation("Ziehe alle Anmeldungen zurück (includeStudentCodes={IncludeCodes})", includeStudentCodes);

                // A bool in an interpolated string formats as "True" or "False", giving for
                // example "?includeStudentCodes=True".
                var url = $"api/selections/retract-all?includeStudentCodes={includeStudentCodes}";
                var response = await _httpClient.DeleteAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    _logger.LogInformation("Alle Anmeldungen erfolgreich zurückgezogen");

                    // Both counters default to 0, so a missing or non-JsonElement field reads as
                    // nothing deleted rather than an error.
                    var deletedSelections = 0;
                    var deletedCodes = 0;

                    if (result.ContainsKey("deletedSelections"))
                    {
                        var obj = result["deletedSelections"];
                        if (obj is JsonElement jsonElement)
                        {
                            deletedSelections = jsonElement.GetInt32();
                        }
                    }

                    if (result.ContainsKey("deletedStudentCodes"))
                    {
                        var obj = result["deletedStudentCodes"];
                        if (obj is JsonElement jsonElement)
                        {
                            deletedCodes = jsonElement.GetInt32();
                        }
                    }

                    // OnlineRegistrationUploadedAt für alle Kinder zurücksetzen
                    if (dataService != null && students != null)
                    {
                        foreach (var student in students)
                        {
                            student.OnlineRegistrationUploadedAt = null;
                        }
                        // The stored students are updated in one batch call after all in-memory
                        // values are cleared.
                        await dataService.UpdateStudentOnlineRegistrationFieldsAsync(students);
                        _logger.LogInformation("OnlineRegistrationUploadedAt zurückgesetzt für {Count} Kinder", students.Count);
                    }


                    // DeletedOfferings is fixed at 0 because this endpoint removes selections only
                    // and leaves the offerings online.
                    return new RetractAllResult
                    {
                        Success = true,
                        Message = BuildRetractSelectionsMessage(deletedSelections, deletedCodes, includeStudentCodes),
                        DeletedOfferings = 0,
                        DeletedSelections = deletedSelections,
                        DeletedStudentCodes = deletedCodes
                    };
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Zurückziehen: {Error}", errorContent);
                    return new RetractAllResult
                    {
                        Success = false,
                        Message = $"Fehler beim Zurückziehen: {response.StatusCode}"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Zurückziehen der Anmeldungen");
                return new RetractAllResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Removes offerings, their selections and optionally the student codes from the server. It
        /// then resets OnlinePublishedAt on the given offerings and OnlineRegistrationUploadedAt on
        /// the given students, each list independently and only when dataService is present.
        /// </summary>
        public async Task<RetractAllResult> RetractAllOfferingsAsync(bool includeStudentCodes, IDataService dataService = null, List<Student> students = null, List<Offering> offerings = null)
        {
            try
            {
                _logger.LogInformation("Ziehe alle Daten zurück (includeStudentCodes={IncludeCodes})", includeStudentCodes);

                // Formats the flag as "True" or "False", the same as RetractAllSelectionsAsync.
                var url = $"api/offerings/retract-all?includeStudentCodes={includeStudentCodes}";
                var response = await _httpClient.DeleteAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    _logger.LogInformation("Alle Daten erfolgreich zurückgezogen");

                    // All three counters default to 0 when the server leaves a field out.
                    var deletedOfferings = 0;
                    var deletedSelections = 0;
                    var deletedCodes = 0;

                    if (result.ContainsKey("deletedOfferings"))
                    {
                        var obj = result["deletedOfferings"];
                        if (obj is JsonElement jsonElement)
                        {
                            deletedOfferings = jsonElement.GetInt32();
                        }
                    }

                    if (result.ContainsKey("deletedSelections"))
                    {
                        var obj = result["deletedSelections"];
                        if (obj is JsonElement jsonElement)
                        {
                            deletedSelections = jsonElement.GetInt32();
                        }
                    }

                    if (result.ContainsKey("deletedStudentCodes"))
                    {
                        var obj = result["deletedStudentCodes"];
                        if (obj is JsonElement jsonElement)
                        {
                            deletedCodes = jsonElement.GetInt32();
                        }
                    }

                    // OnlinePublishedAt für alle Angebote zurücksetzen
                    if (dataService != null)
                    {
                        // Offerings are saved one at a time, in order. If one UpdateOfferingAsync
                        // throws, the earlier ones are already reset, the later ones keep their
                        // timestamp, the students are skipped, and the catch reports failure
                        // though the server data is gone.
                        if (offerings != null)
                        {
                            foreach (var offering in offerings)
                            {
                                offering.OnlinePublishedAt = null;
                                await dataService.UpdateOfferingAsync(offering);
                            }
                            _logger.LogInformation("OnlinePublishedAt zurückgesetzt für {Count} Angebote", offerings.Count);
                        }

                        // Students are cleared in memory first and then saved in a single batch
                        // call, unlike the per-offering saves above.
                        if (students != null)
                        {
                            foreach (var student in students)
                            {
                                student.OnlineRegistrationUploadedAt = null;
                            }
                            await dataService.UpdateStudentOnlineRegistrationFieldsAsync(students);
                            _logger.LogInformation("OnlineRegistrationUploadedAt zurückgesetzt für {Count} Kinder", students.Count);
                        }
                    }

                    // All three counts are taken from the server response; BuildRetractMessage
                    // lists the codes line only when includeStudentCodes is set.
                    return new RetractAllResult
                    {
                        Success = true,
                        Message = BuildRetractMessage(deletedOfferings, deletedSelections, deletedCodes, includeStudentCodes),
                        DeletedOfferings = deletedOfferings,
                        DeletedSelections = deletedSelections,
                        DeletedStudentCodes = deletedCodes
                    };
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Zurückziehen: {Error}", errorContent);
                    return new RetractAllResult
                    {
                        Success = false,
                        Message = $"Fehler beim Zurückziehen: {response.StatusCode}"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Zurückziehen der Daten");
                return new RetractAllResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message
                };
            }
        }

        // ==================== AdHoc-Angebot Methoden ====================

        public async Task<PublishOfferingsResult> PublishAdHocOfferingsAsync(List<AdHocOffering> adHocOfferings, List<Student> students, IDataService dataService = null)
        {
            // Works like PublishOfferingsAsync but for ad-hoc offerings, and posts to a separate
            // endpoint. The DTO adds Emoji and drops FullDay, and no type labels are sent.
            // MaxParticipants of 0 or less becomes null. Null lists throw at the log call and end
            // in the catch's failed result.
            try
            {
                // adHocOfferings and students must not be null, since their Count is read here.
                _logger.LogInformation("Veröffentliche {OfferingCount} Tagesangebote und {ChildCount} Codes",
                    adHocOfferings.Count, students.Count);

                // AdHocOfferings zu DTOs konvertieren
                var offeringDtos = adHocOfferings.ConvertAll(o => new PublishedAdHocOfferingDto
                {
                    ExternalId = o.Id,
                    Acronym = o.Acronym,
                    Name = o.Name,
                    Emoji = o.Emoji,
                    OfferingType = (int)o.OfferingType,
                    DayOfWeek = (int)o.Day,
                    TeacherName = !string.IsNullOrWhiteSpace(o.Teacher?.FullName) ? o.Teacher.FullName : o.Teacher?.Name,
                    MaxParticipants = o.MaxParticipants.HasValue && o.MaxParticipants.Value > 0
                        ? o.MaxParticipants.Value
                        : null,
                    AllowedSchoolClassIds = o.AdHocOfferingSchoolClasses?
                        .Select(osc => osc.SchoolClassId)
                        .ToList() ?? new List<int>(),
                    StartTime = o.StartTime,
                    EndTime = o.EndTime,
                    AdditionalInformation = o.AdditionalInformation,
                    Room = o.Room
                });

                // Students zu Codes konvertieren
                var studentCodeDtos = students
                    .Where(s => !String.IsNullOrEmpty(s.OnlineRegistrationCode))
                    .Select(s => new StudentCodeDto
                    {
                        Code = s.OnlineRegistrationCode,
                        ExternalStudentId = s.Id
                    })
                    .ToList();

                // SchoolClass Names für Serverseitige Filterung
                var schoolClasses = dataService != null ? await dataService.GetAllSchoolClassesAsync() : null;
                // As in PublishOfferingsAsync, a duplicate class Id makes ToDictionary throw and
                // aborts the publish through the catch.
                var schoolClassNames = schoolClasses?.ToDictionary(sc => sc.Id, sc => sc.Name) ?? new Dictionary<int, string>();

                // An Server senden
                var publishRequest = new AdHocPublishRequestDto
                {
                    Offerings = offeringDtos,
                    StudentCodes = studentCodeDtos,
                    SchoolClassNames = schoolClassNames
                };

                // Resolved against BaseAddress and serialised with web defaults, like the weekly
                // publish.
                var response = await _httpClient.PostAsJsonAsync("api/adhoc-offerings/publish", publishRequest);

                if (response.IsSuccessStatusCode)
                {
                    // Values come back as JsonElement. A JSON null body would make result null and
                    // send the next line into the catch.
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    _logger.LogInformation("Tagesangebote und Codes erfolgreich synchronisiert");

                    // Sync-Statistiken parsen
                    var offeringSyncStats = new OfferingSyncStats();
                    // A missing "offerings" key leaves every counter 0, and the message then reads
                    // as no changes.
                    if (result.ContainsKey("offerings"))
                    {
                        var statsObj = result["offerings"];
                        if (statsObj is JsonElement offeringsJson)
                        {
                            // A missing or non-integer counter throws, and the catch reports
                            // failure although the server has already stored the offerings.
                            offeringSyncStats.Added = offeringsJson.GetProperty("added").GetInt32();
                            offeringSyncStats.Updated = offeringsJson.GetProperty("updated").GetInt32();
                            offeringSyncStats.Deleted = offeringsJson.GetProperty("deleted").GetInt32();
                            offeringSyncStats.Unchanged = offeringsJson.GetProperty("unchanged").GetInt32();
                        }
                    }

                    // OnlinePublishedAt für alle Angebote setzen
                    if (dataService != null)
                    {
                        // One shared local timestamp. Unlike the weekly publish, there is no check
                        // for an empty list here; an empty list simply loops zero times.
                        var now = DateTime.Now;
                        foreach (var offering in adHocOfferings)
                        {
                            offering.OnlinePublishedAt = now;
                            // Each ad-hoc offering is saved separately. If one save throws, the
                            // earlier ones stay stamped, the later ones do not, and the catch
                            // reports failure.
                            await dataService.UpdateAdHocOfferingAsync(offering);
                        }
                        _logger.LogInformation("OnlinePublishedAt aktualisiert für {Count} Tagesangebote", adHocOfferings.Count);
                    }

                    // Count is the number of ad-hoc offerings sent, and StudentCodesCount only
                    // counts students that had a code.
                    return new PublishOfferingsResult
                    {
                        Success = true,
                        Message = BuildAdHocSyncMessage(offeringSyncStats, studentCodeDtos.Count()),
                        Count = adHocOfferings.Count,
                        StudentCodesCount = studentCodeDtos.Count(),
                        OfferingSyncStats = offeringSyncStats
                    };
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Veröffentlichen der Tagesangebote: {Error}", errorContent);
                    return new PublishOfferingsResult
                    {
                        Success = false,
                        Message = $"Fehler beim Veröffentlichen: {response.StatusCode}",
                        Count = 0
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Veröffentlichen der Tagesangebote");
                return new PublishOfferingsResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message,
                    Count = 0
                };
            }
        }

        /// <summary>
        /// Returns an empty list on a non-success status or a JSON null body. It rethrows
        /// exceptions, so callers must catch network and parse errors.
        /// </summary>
        public async Task<List<PublishedAdHocOfferingWithStatsDto>> GetAdHocOfferingsWithStatsAsync()
        {
            try
            {
                _logger.LogInformation("Rufe veröffentlichte Tagesangebote mit Statistiken ab");

                var response = await _httpClient.GetAsync("api/adhoc-offerings/stats");

                if (response.IsSuccessStatusCode)
                {
                    var offerings = await response.Content.ReadFromJsonAsync<List<PublishedAdHocOfferingWithStatsDto>>();
                    _logger.LogInformation("{Count} Tagesangebote mit Statistiken abgerufen", offerings?.Count ?? 0);
                    return offerings ?? new List<PublishedAdHocOfferingWithStatsDto>();
                }
                else
                {
                    _logger.LogError("Fehler beim Abrufen der Tagesangebote: {StatusCode}", response.StatusCode);
                    return new List<PublishedAdHocOfferingWithStatsDto>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der veröffentlichten Tagesangebote");
                throw;
            }
        }

        /// <summary>
        /// Asks the server for a poster key and builds a viewer URL from the base address. It
        /// returns null on a non-success status or a missing or blank key, and rethrows exceptions.
        /// </summary>
        public async Task<string> GetAdHocPosterUrlAsync()
        {
            try
            {
                _logger.LogInformation("Rufe Poster-Key für das Tagesposter ab");

                var response = await _httpClient.GetAsync("api/adhoc-offerings/poster-key");

                if (response.IsSuccessStatusCode)
                {
                    // Reading into Dictionary<string, string> requires every value in the object
                    // to be a JSON string; any other value type throws, and the catch rethrows it.
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();
                    if (result != null && result.TryGetValue("posterKey", out var posterKey)
                        && !String.IsNullOrWhiteSpace(posterKey))
                    {
                        // The trailing slash is trimmed so the path joins cleanly: a base of
                        // /online/ becomes /online/poster?key=…. The key is percent-encoded, so "a
                        // b+c" is sent as "a%20b%2Bc".
                        var posterUrl = BaseUrl.TrimEnd('/') + "/poster?key=" + Uri.EscapeDataString(posterKey);
                        _logger.LogInformation("Poster-URL ermittelt: {Url}", posterUrl);
                        return posterUrl;
                    }

                    _logger.LogError("Poster-Key fehlt in der Server-Antwort");
                    return null;
                }

                _logger.LogError("Fehler beim Abrufen des Poster-Keys: {StatusCode}", response.StatusCode);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen des Poster-Keys");
                throw;
            }
        }

        // ==================== Verlauf der Tageswahl (Server-Historie) ====================

        public async Task<List<DailySelectionHistoryRowDto>> GetDailySelectionHistoryAsync(DateTime from, DateTime to)
        {
            try
            {
                // Only the calendar day of each bound is sent, in yyyy-MM-dd form; the time of day
                // is dropped. A non-success status returns an empty list, while exceptions are
                // logged and rethrown.
                var response = await _httpClient.GetAsync($"api/adhoc-selection-history?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}");
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<List<DailySelectionHistoryRowDto>>()
                        ?? new List<DailySelectionHistoryRowDto>();
                }
                _logger.LogError("Fehler beim Abrufen der Tageswahl-Historie: {StatusCode}", response.StatusCode);
                return new List<DailySelectionHistoryRowDto>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der Tageswahl-Historie");
                throw;
            }
        }

        /// <summary>
        /// Asks the server to create demo history data. There is no try block, so network and parse
        /// exceptions reach the caller unlogged.
        /// </summary>
        public async Task<HistorySeedResultDto> SeedDailySelectionHistoryDemoAsync()
        {
            var response = await _httpClient.PostAsJsonAsync("api/adhoc-selection-history/demo", new { });
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Demo-Tageswahl-Verlauf konnte nicht erzeugt werden: {StatusCode}", response.StatusCode);
                return new HistorySeedResultDto { Success = false, Message = $"Die Eltern-App hat mit {response.StatusCode} geantwortet." };
            }

            // A successful status with a JSON null body counts as success, with no message.
            return await response.Content.ReadFromJsonAsync<HistorySeedResultDto>()
                ?? new HistorySeedResultDto { Success = true };
        }

        /// <summary>
        /// Marks a day, optionally narrowed to one offering, as held or not held, with a reason. It
        /// returns true on a success status and false otherwise, and logs then rethrows exceptions.
        /// </summary>
        public async Task<bool> SetDailySelectionHistoryStatusAsync(DateTime date, int? offeringExternalId, bool notHeld, string reason)
        {
            try
            {
                // Anonymous members fix the JSON names. A null offeringExternalId is sent as JSON
                // null, and the date is sent without its time of day.
                var request = new
                {
                    date = date.ToString("yyyy-MM-dd"),
                    offeringExternalId = offeringExternalId,
                    notHeld = notHeld,
                    reason = reason
                };

                // Only the status code is checked; the response body is not read.
                var response = await _httpClient.PostAsJsonAsync("api/adhoc-selection-history/status", request);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }

                _logger.LogError("Ausfall-Markierung fehlgeschlagen: {StatusCode}", response.StatusCode);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ausfall-Markierung fehlgeschlagen");
                throw;
            }
        }

        /// <summary>
        /// Deletes history entries between the optional bounds and returns how many the server
        /// removed. It returns -1 when the server rejects the call, and 0 for a JSON null body.
        /// Exceptions are rethrown.
        /// </summary>
        public async Task<int> DeleteDailySelectionHistoryAsync(DateTime? from = null, DateTime? to = null)
        {
            try
            {
                // Only given bounds become query parameters. With only from set, the query is
                // "?from=…", and with neither, no query string is added and the server's default
                // applies.
                var parameters = new List<String>();
                if (from.HasValue)
                {
                    parameters.Add($"from={from.Value:yyyy-MM-dd}");
                }
                if (to.HasValue)
                {
                    parameters.Add($"to={to.Value:yyyy-MM-dd}");
                }

                var url = "api/adhoc-selection-history" + (parameters.Count > 0 ? "?" + String.Join("&", parameters) : "");
                var response = await _httpClient.DeleteAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Löschen des Tageswahl-Verlaufs fehlgeschlagen: {StatusCode}", response.StatusCode);
                    // -1 stays distinct from 0, so callers can tell a rejected call from a
                    // successful one that deleted nothing.
                    return -1;
                }

                var result = await response.Content.ReadFromJsonAsync<HistoryDeleteResultDto>();
                // A JSON null body yields 0, the same as a server that deleted no rows.
                return result?.Deleted ?? 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Löschen des Tageswahl-Verlaufs fehlgeschlagen");
                throw;
            }
        }

        /// <summary>
        /// Fetches today's ad-hoc selections. It returns an empty list on a non-success status or a
        /// JSON null body, and rethrows exceptions.
        /// </summary>
        public async Task<List<DailySelectionDto>> GetDailySelectionsAsync()
        {
            try
            {
                _logger.LogInformation("Rufe Tageswahlen ab");

                var response = await _httpClient.GetAsync("api/adhoc-selections");

                if (response.IsSuccessStatusCode)
                {
                    var selections = await response.Content.ReadFromJsonAsync<List<DailySelectionDto>>();
                    _logger.LogInformation("{Count} Tageswahlen abgerufen", selections?.Count ?? 0);
                    return selections ?? new List<DailySelectionDto>();
                }
                else
                {
                    _logger.LogError("Fehler beim Abrufen der Tageswahlen: {StatusCode}", response.StatusCode);
                    return new List<DailySelectionDto>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der Tageswahlen");
                throw;
            }
        }

        /// <summary>
        /// Cancels one child's daily selection by code. A blank code is rejected before any
        /// request, and other failures come back as a failed result, not an exception.
        /// </summary>
        public async Task<RetractAllResult> DeleteDailySelectionAsync(string studentCode)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(studentCode))
                {
                    return new RetractAllResult { Success = false, Message = "Der Anmelde-Code fehlt." };
                }

                // The code is trimmed and percent-encoded, so surrounding spaces are dropped and
                // characters such as '&' or '+' cannot break the query.
                var url = "api/adhoc-selections/cancel?code=" + Uri.EscapeDataString(studentCode.Trim());
                // A POST with no body; the code travels only in the query string.
                var response = await _httpClient.PostAsync(url, null);

                if (response.IsSuccessStatusCode)
                {
                    // DeletedSelections is always 1 here; the response body is not read, so this
                    // count is not confirmed by the server.
                    return new RetractAllResult
                    {
                        Success = true,
                        Message = "Die heutige Wahl wurde storniert.",
                        DeletedSelections = 1
                    };
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Stornieren der Tageswahl: {Error}", errorContent);
                    return new RetractAllResult
                    {
                        Success = false,
                        Message = $"Fehler beim Stornieren: {response.StatusCode}"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Stornieren der Tageswahl");
                return new RetractAllResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Deletes all daily selections on the server but leaves the ad-hoc offerings online, so
        /// children can choose again. A missing count reads as 0.
        /// </summary>
        public async Task<RetractAllResult> RetractDailySelectionsAsync()
        {
            try
            {
                _logger.LogInformation("Setze alle Tageswahlen zurück");

                var response = await _httpClient.DeleteAsync("api/adhoc-selections/retract-all");

                if (response.IsSuccessStatusCode)
                {
                    // A JSON null body makes result null, and the ContainsKey below then throws
                    // into the catch.
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    _logger.LogInformation("Alle Tageswahlen erfolgreich zurückgesetzt");

                    var deletedSelections = 0;

                    if (result.ContainsKey("deletedSelections"))
                    {
                        var obj = result["deletedSelections"];
                        if (obj is JsonElement jsonElement)
                        {
                            deletedSelections = jsonElement.GetInt32();
                        }
                    }

                    // The message tells the user that the offerings stay online, which separates
                    // this action from RetractAdHocOfferingsAsync.
                    return new RetractAllResult
                    {
                        Success = true,
                        Message = $"Erfolgreich zurückgesetzt!\n\n" +
                                  $"• {deletedSelections} Tageswahlen gelöscht\n\n" +
                                  $"Die Tagesangebote bleiben online - die Kinder können neu wählen.",
                        DeletedSelections = deletedSelections
                    };
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Zurücksetzen der Tageswahlen: {Error}", errorContent);
                    return new RetractAllResult
                    {
                        Success = false,
                        Message = $"Fehler beim Zurücksetzen: {response.StatusCode}"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Zurücksetzen der Tageswahlen");
                return new RetractAllResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Removes all ad-hoc offerings and their daily selections from the server. Unlike the
        /// weekly retract, no local timestamps are reset here.
        /// </summary>
        public async Task<RetractAllResult> RetractAdHocOfferingsAsync()
        {
            try
            {
                _logger.LogInformation("Ziehe alle Tagesangebote zurück");

                var response = await _httpClient.DeleteAsync("api/adhoc-offerings/retract-all");

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    _logger.LogInformation("Alle Tagesangebote erfolgreich zurückgezogen");

                    var deletedOfferings = 0;
                    var deletedSelections = 0;

                    // Both counters default to 0 when the server leaves a field out or sends a
                    // non-JsonElement value.
                    if (result.ContainsKey("deletedOfferings"))
                    {
                        var obj = result["deletedOfferings"];
                        if (obj is JsonElement jsonElement)
                        {
                            deletedOfferings = jsonElement.GetInt32();
                        }
                    }

                    if (result.ContainsKey("deletedSelections"))
                    {
                        var obj = result["deletedSelections"];
                        if (obj is JsonElement jsonElement)
                        {
                            deletedSelections = jsonElement.GetInt32();
                        }
                    }

                    // The message lists offerings and selections only, since this call takes no
                    // student-code option.
                    return new RetractAllResult
                    {
                        Success = true,
                        Message = $"Erfolgreich zurückgezogen!\n\n" +
                                  $"• {deletedOfferings} Tagesangebote gelöscht\n" +
                                  $"• {deletedSelections} Tageswahlen gelöscht",
                        DeletedOfferings = deletedOfferings,
                        DeletedSelections = deletedSelections
                    };
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Zurückziehen der Tagesangebote: {Error}", errorContent);
                    return new RetractAllResult
                    {
                        Success = false,
                        Message = $"Fehler beim Zurückziehen: {response.StatusCode}"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Zurückziehen der Tagesangebote");
                return new RetractAllResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message
                };
            }
        }


        /// <summary>
        /// Lists only the non-zero counters in fixed order. With Added 2, Updated 0, Deleted 1 and
        /// Unchanged 5 the stats part is "Tagesangebote: 2 neu, 1 gelöscht, 5 unverändert". When
        /// all are 0, for example because the server sent no stats, it reads "Keine Änderungen".
        /// </summary>
        private string BuildAdHocSyncMessage(OfferingSyncStats stats, int codesCount)
        {
            var parts = new List<string>();

            if (stats.Added > 0)
                parts.Add($"{stats.Added} neu");
            if (stats.Updated > 0)
                parts.Add($"{stats.Updated} aktualisiert");
            if (stats.Deleted > 0)
                parts.Add($"{stats.Deleted} gelöscht");
            if (stats.Unchanged > 0)
                parts.Add($"{stats.Unchanged} unverändert");

            var statsText = parts.Count > 0 ? "Tagesangebote: " + String.Join(", ", parts) : "Keine Änderungen";

            // The code count is always listed, even when it is 0.
            return $"Erfolgreich synchronisiert!\n\n• {statsText}\n• {codesCount} Codes registriert";
        }

        /// <summary>
        /// Same rules as BuildAdHocSyncMessage, with the prefix "Angebote". Stats of 0, 3, 0 and 0
        /// give "Angebote: 3 aktualisiert".
        /// </summary>
        private string BuildSyncMessage(OfferingSyncStats stats, int codesCount)
        {
            var parts = new List<string>();

            if (stats.Added > 0)
                parts.Add($"{stats.Added} neu");
            if (stats.Updated > 0)
                parts.Add($"{stats.Updated} aktualisiert");
            if (stats.Deleted > 0)
                parts.Add($"{stats.Deleted} gelöscht");
            if (stats.Unchanged > 0)
                parts.Add($"{stats.Unchanged} unverändert");

            var statsText = parts.Count > 0 ? "Angebote: " + String.Join(", ", parts) : "Keine Änderungen";

            return $"Erfolgreich synchronisiert!\n\n• {statsText}\n• {codesCount} Codes registriert";
        }


        /// <summary>
        /// The codes line is appended only when includeStudentCodes is true; otherwise the message
        /// ends after the selections line and its newline.
        /// </summary>
        private string BuildRetractSelectionsMessage(int deletedSelections, int deletedCodes, bool includeStudentCodes)
        {
            var message = "Erfolgreich zurückgezogen!\n\n";
            message += $"• {deletedSelections} Anmeldungen gelöscht\n";
            if (includeStudentCodes)
            {
                message += $"• {deletedCodes} Anmelde-Codes gelöscht";
            }
            return message;
        }

        /// <summary>
        /// Offerings and selections are always listed, and codes only when includeStudentCodes is
        /// true. For example 4, 10, 25 and false give two bullet lines and no codes line.
        /// </summary>
        private string BuildRetractMessage(int deletedOfferings, int deletedSelections, int deletedCodes, bool includeStudentCodes)
        {
            var message = "Erfolgreich zurückgezogen!\n\n";
            message += $"• {deletedOfferings} Angebote gelöscht\n";
            message += $"• {deletedSelections} Anmeldungen gelöscht\n";
            if (includeStudentCodes)
            {
                message += $"• {deletedCodes} Anmelde-Codes gelöscht";
            }
            return message;
        }

        /// <summary>
        /// Derives the API key by encrypting the licence owner's name. Because the same name, fixed
        /// key and mode always give the same bytes, every install with that owner sends the same
        /// key. Any failure is logged and rethrown, so the constructor fails too.
        /// </summary>
        private string GenerateApiKeyFromLicense(string licenseKey, string licenseOwner)
        {
            try
            {
                var ownerName = licenseOwner;
                // The licence is read only when no owner is configured and a licence key exists. A
                // licence that fails to read gives the owner "Unknown".
                if (string.IsNullOrEmpty(ownerName) && !string.IsNullOrEmpty(licenseKey))
                {
                    try
                    {
                        // If TestLicence returns an info object whose owner is null, ownerName
                        // stays null. GetBytes then throws below, the exception is rethrown, and
                        // construction fails.
                        var licenceInfo = LicenceReader.TestLicence(licenseKey);
                        ownerName = licenceInfo.LicenceOwner;
                    }
                    catch
                    {
                        ownerName = "Unknown";
                    }
                }

                using var aes = Aes.Create();
                // Aes accepts only 16-, 24- or 32-byte keys, so a literal whose UTF-8 form has any
                // other length throws here. Changing this literal changes every generated key.
                aes.Key = Encoding.UTF8.GetBytes("REPLACE-WITH-32-BYTE-SECRET-KEY!");
                // No IV is used in this mode, so the output depends only on the key and the owner
                // name. That is what keeps the derived key stable across runs.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;

                using var encryptor = aes.CreateEncryptor();
                // A null owner, possible when both owner and licence key are empty, makes GetBytes
                // throw. An empty owner string still encrypts, producing one padding block.
                var inputBytes = Encoding.UTF8.GetBytes(ownerName);
                // PKCS7 always adds padding up to the next 16-byte boundary: a 10-byte name yields
                // 16 bytes, and a 16-byte name yields 32 bytes because a whole padding block is
                // added.
                var encryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);

                // Base64 turns 16 bytes into 24 characters and 32 bytes into 44, and that text is
                // what goes into the X-API-Key header.
                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so the error reaches the constructor and stops this
                // client from being created.
                _logger.LogError(ex, "Fehler beim Generieren des API-Keys");
                throw;
            }
        }
    }
}
