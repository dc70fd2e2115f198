/*
 * Wraps an HttpClient for the online parent portal. The constructor builds an API key by
 * AES-encrypting the licence owner, points the client at the configured base URL and attaches the
 * key as a default X-API-Key header, so every later request carries it. Publishing, code
 * registration and the two retract calls send data or deletions to the server. Only when a data
 * service is passed and the server answers with a 2xx status do they write upload or publish
 * timestamps back onto the local Student and Offering objects, or reset them to null. The read
 * methods fetch selections, codes, offering statistics, server statistics and the server-side
 * configuration. Every public method except GetPublishedOfferingsWithStatsAsync catches all
 * exceptions and returns a failure result, an empty list or null instead.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Licence;
using GTP.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GTP.Services.OnlineParentApp
{
    /// <summary>
    /// HTTP-Client für Online-Eltern-App API
    /// </summary>
    public class OnlineParentAppApiClient
    {
        /// <summary>
        /// The constructor sets BaseAddress and adds a default header on this instance, so both
        /// apply to every request sent through it, also by any other code holding the same
        /// HttpClient. HttpClient throws if BaseAddress is changed after its first request, so the
        /// instance must reach the constructor unused.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<OnlineParentAppApiClient> _logger;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Computed once in the constructor and readonly, so a licence change in the configuration
        /// only takes effect in a newly constructed client.
        /// </summary>
        private readonly string _apiKey;

        /// <summary>
        /// Read through the service on each access, so SyncConfigurationAsync always sends the
        /// configuration as it is at call time, unlike the API key, which is fixed at construction.
        /// </summary>
        private Configuration Configuration => _configurationService.Configuration;

        /// <summary>
        /// The same Base64 value that goes out in the X-API-Key header.
        /// </summary>
        public string ApiKey => _apiKey;
        /// <summary>
        /// After construction this always ends with a slash, because the constructor appends one
        /// before building the Uri.
        /// </summary>
        public string BaseUrl => _httpClient?.BaseAddress?.ToString();

        /// <summary>
        /// The key is generated before the header is added. GenerateApiKeyFromLicense rethrows its
        /// errors, so a failure there aborts construction and no client instance exists.
        /// </summary>
        public OnlineParentAppApiClient(HttpClient httpClient, ILogger<OnlineParentAppApiClient> logger, IConfigurationService configurationService)
        {
            _httpClient = httpClient;
            _logger = logger;
            _configurationService = configurationService;
            
            // The configuration is read once here; later changes to the URL or licence are not
            // seen by this instance.
            var config = configurationService.Configuration;
            
            // API-Key aus Lizenz generieren
            _apiKey = GenerateApiKeyFromLicense(config.LicenceKey, config.LicenceOwner);
            
            // The null-coalescing operator replaces only null, so an empty configured value is not
            // replaced by the default address.
            var baseUrl = config.OnlineParentAppUrl ?? "https://parents-portal.example/online";
            
            // BaseUrl muss mit / enden, damit relative URLs korrekt aufgelöst werden
            if (!baseUrl.EndsWith("/"))
                baseUrl += "/";
                
            // Example: a base ending in /online becomes /online/, so "api/selections" resolves to
            // /online/api/selections. Without the slash, Uri resolution would replace the last
            // segment and the request would go to /api/selections.
            _httpClient.BaseAddress = new Uri(baseUrl);
            // DefaultRequestHeaders.Add appends rather than replaces. If a second client were
            // built on the same HttpClient, two X-API-Key values would be sent.
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", _apiKey);
            
            _logger.LogInformation("=== OnlineParentAppApiClient Initialisiert ===");
            _logger.LogInformation("BaseAddress: {BaseAddress}", _httpClient.BaseAddress);
            _logger.LogInformation("BaseAddress.AbsolutePath: {AbsolutePath}", _httpClient.BaseAddress.AbsolutePath);
            _logger.LogInformation("BaseAddress.AbsoluteUri: {AbsoluteUri}", _httpClient.BaseAddress.AbsoluteUri);
            // Only the key length is written to the log, not the key itself.
            _logger.LogInformation("API-Key gesetzt: {ApiKeyLength} Zeichen", _apiKey?.Length ?? 0);
            // Logs the raw configured value, which may be null, while the BaseAddress lines above
            // show the normalized URL actually used.
            _logger.LogInformation("OnlineParentAppUrl aus Config: {Url}", config.OnlineParentAppUrl);
            _logger.LogInformation("==========================================");
        }

        /// <summary>
        /// Veröffentliche Angebote und Kinder-Codes
        /// </summary>
        public async Task<PublishOfferingsResult> PublishOfferingsAsync(
            List<Offering> offerings, 
            List<Student> students,
            IDataService dataService = null)
        {
            // Both lists must be non-null. A null list throws at the first Count access and comes
            // back as a failure result through the catch below. The offering mapping sends enums
            // as their integer values, turns a null OfferingSchoolClasses into an empty id list
            // and falls back to the teacher's ToString when FullName is null.
            try
            {
                _logger.LogInformation("Veröffentliche {OfferingCount} Angebote und {ChildCount} Codes", 
                    offerings.Count, students.Count);

                // Konvertiere zu DTOs
                var offeringDtos = offerings.ConvertAll(o => new PublishedOfferingDto
                {
                    ExternalId = o.Id,
                    Acronym = o.Acronym,
                    Name = o.Name,
                    DayOfWeek = (int)o.Day, // Cast from enum to int
                    OfferingType = (int)o.OfferingType, // Cast from enum to int
                    FullDay = o.FullDay,
                    TeacherName = o.Teacher?.FullName ?? o.Teacher?.ToString(),
                    AdditionalInformation = o.AdditionalInformation,
                    Room = o.Room, // Raum für das Angebot
                    AllowedSchoolClassIds = o.OfferingSchoolClasses?.Select(osc => osc.SchoolClassId).ToList() ?? new List<int>()
                });

                // Students without a registration code are dropped. With 30 students of whom 25
                // have codes, 25 DTOs are sent and StudentCodesCount reports 25.
                var studentCodeDtos = students
                    .Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode))
                    .Select(s => new StudentCodeDto
                    {
                        Code = s.OnlineRegistrationCode,
                        ExternalStudentId = s.Id
                    })
                    .ToList();

                // Lade SchoolClass-Namen aus DB (wenn IDataService verfügbar)
                var schoolClassNames = new Dictionary<int, string>();
                // Without a data service the server receives an empty class-name dictionary.
                // ToDictionary throws on a duplicate class Id, and that exception ends in the
                // outer catch as a failure result.
                if (dataService != null)
                {
                    var schoolClasses = await dataService.GetAllSchoolClassesAsync();
                    schoolClassNames = schoolClasses.ToDictionary(sc => sc.Id, sc => sc.Name);
                }

                // Hole Offering-Type-Labels aus dem Service (über DI)
                var groupUntil13Label = "Betreuung";
                // These German defaults stay in effect whenever the label service cannot be
                // resolved or fails.
                var lunchLabel = "Mittagessen";
                var learnTimeLabel = "Lernzeit";
                var agLabel = "AG-Angebot";
                
                // The label lookup has its own catch, so a failure here only logs a warning and
                // never stops the publish.
                try
                {
                    // Hole OfferingTypeLabelService über die Application-Instanz
                    var app = System.Windows.Application.Current as GTP.App;
                    // Yields null when there is no current WPF application, no service provider or
                    // no registered service, or when the current application is not a GTP.App. In
                    // all these cases the defaults are kept.
                    var offeringTypeLabelService = app?.ServiceProvider?.GetService(typeof(GTP.Services.OfferingTypeLabelService)) as GTP.Services.OfferingTypeLabelService;
                    
                    // Labels are fetched one by one. If GetLabel throws partway through, the
                    // labels already read keep the service values and the remaining ones keep the
                    // defaults.
                    if (offeringTypeLabelService != null)
                    {
                        groupUntil13Label = offeringTypeLabelService.GetLabel(GTP.Types.OfferingType.GroupUntil13);
                        lunchLabel = offeringTypeLabelService.GetLabel(GTP.Types.OfferingType.Lunch);
                        learnTimeLabel = offeringTypeLabelService.GetLabel(GTP.Types.OfferingType.LearnTime);
                        agLabel = offeringTypeLabelService.GetLabel(GTP.Types.OfferingType.AfterSchool);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Konnte OfferingType-Labels nicht laden - verwende Fallback-Werte");
                }
                
                // One request carries offerings, codes, class names and the four labels, so the
                // server receives them together in a single POST to api/offerings/publish.
                var request = new PublishRequestDto
                {
                    Offerings = offeringDtos,
                    StudentCodes = studentCodeDtos,
                    SchoolClassNames = schoolClassNames,
                    GroupUntil13Label = groupUntil13Label,
                    LunchLabel = lunchLabel,
                    LearnTimeLabel = learnTimeLabel,
                    AgLabel = agLabel
                };

                // Sende an Server
                var response = await _httpClient.PostAsJsonAsync("api/offerings/publish", request);
                
                // Only a 2xx status counts as success. Timestamps are written only in this branch,
                // so after a rejected publish the local objects stay unmarked.
                if (response.IsSuccessStatusCode)
                {
                    // When the target type is object, System.Text.Json deserializes each value as
                    // a JsonElement, which is why the code below tests for JsonElement before
                    // reading the counters.
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    
                    _logger.LogInformation("Angebote und Codes erfolgreich synchronisiert");
                    
                    // Extrahiere Sync-Statistiken
                    var offeringSyncStats = new OfferingSyncStats();
                    // If the "offerings" key is absent, all four counters keep the default values
                    // of OfferingSyncStats.
                    if (result.ContainsKey("offerings"))
                    {
                        var offeringsData = result["offerings"];
                        // If any of the four properties is missing or not an integer, GetProperty
                        // or GetInt32 throws. The outer catch then returns a failure result and no
                        // timestamps are written, even though the server has already processed the
                        // request.
                        if (offeringsData is JsonElement jsonElement)
                        {
                            offeringSyncStats.Added = jsonElement.GetProperty("added").GetInt32();
                            offeringSyncStats.Updated = jsonElement.GetProperty("updated").GetInt32();
                            offeringSyncStats.Deleted = jsonElement.GetProperty("deleted").GetInt32();
                            offeringSyncStats.Unchanged = jsonElement.GetProperty("unchanged").GetInt32();
                        }
                    }
                    
                    // Markiere Students als hochgeladen
                    if (dataService != null)
                    {
                        // One local timestamp is shared by all students in this run.
                        var now = DateTime.Now;
                        // Uses the same filter as the DTO list, so only the students whose codes
                        // were actually sent are marked as uploaded.
                        foreach (var student in students.Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode)))
                        {
                            student.OnlineRegistrationUploadedAt = now;
                            // Students are saved one at a time. If a save throws, those before it
                            // are already stored, the rest are not, and the whole call reports
                            // failure through the catch.
                            await dataService.UpdateStudentAsync(student);
                        }
                        // Count() on a List simply returns its Count, so this is the number of
                        // codes sent.
                        _logger.LogInformation("OnlineRegistrationUploadedAt aktualisiert für {Count} Kinder", studentCodeDtos.Count());
                    }
                    
                    // Markiere Offerings als hochgeladen
                    if (dataService != null)
                    {
                        // Takes a separate timestamp from the student loop, so the publish and
                        // upload times can differ slightly.
                        var now = DateTime.Now;
                        // Every offering passed in is marked; unlike the students, there is no
                        // filter.
                        foreach (var offering in offerings)
                        {
                            offering.OnlinePublishedAt = now;
                            await dataService.UpdateOfferingAsync(offering);
                        }
                        _logger.LogInformation("OnlinePublishedAt aktualisiert für {Count} Angebote", offerings.Count);
                    }
                    
                    // Count is the number of offerings sent, not the server's added count; the
                    // server's breakdown is kept in OfferingSyncStats and in the message.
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
                    // The response body is only logged; the caller gets just the status code in
                    // the message.
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Veröffentlichen: {Error}", error);
                    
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
                // Covers network errors, serialization errors and errors from the data service,
                // all reported with Count 0.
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
        /// Hole Eltern-Auswahlen vom Server
        /// </summary>
        public async Task<List<ParentSelectionDto>> GetParentSelectionsAsync()
        {
            // Every failure path returns an empty list, so callers cannot tell "no selections"
            // apart from "request failed".
            try
            {
                _logger.LogInformation("Rufe Eltern-Auswahlen ab");
                
                var response = await _httpClient.GetAsync("api/selections");
                
                if (response.IsSuccessStatusCode)
                {
                    // A JSON null body deserializes to null and is turned into an empty list on
                    // return.
                    var selections = await response.Content.ReadFromJsonAsync<List<ParentSelectionDto>>();
                    _logger.LogInformation("{Count} Eltern-Auswahlen abgerufen", selections?.Count ?? 0);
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
        /// Hole alle registrierten Codes vom Server
        /// </summary>
        public async Task<List<string>> GetRegisteredCodesAsync()
        {
            // As with selections, a failure and an empty server list look the same to the caller.
            try
            {
                _logger.LogInformation("Rufe registrierte Codes ab");
                
                var response = await _httpClient.GetAsync("api/students/codes");
                
                if (response.IsSuccessStatusCode)
                {
                    // Expects a plain JSON array of strings.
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
        /// Registriere nur Kinder-Codes (ohne Angebote)
        /// </summary>
        public async Task<PublishOfferingsResult> RegisterStudentCodesAsync(
            List<Student> students,
            IDataService dataService = null)
        {
            // students must be non-null; a null list throws at the Count log and is returned as a
            // failure through the catch.
            try
            {
                _logger.LogInformation("Registriere {Count} Codes", students.Count);

                // Konvertiere Students zu StudentCode DTOs
                var studentCodeDtos = students
                    .Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode))
                    .Select(s => new StudentCodeDto
                    {
                        Code = s.OnlineRegistrationCode,
                        ExternalStudentId = s.Id
                    })
                    .ToList();

                // When no student has a code, no HTTP request is made. Example: ten students, all
                // with empty codes, give this failure result with StudentCodesCount 0.
                if (studentCodeDtos.Count == 0)
                {
                    return new PublishOfferingsResult
                    {
                        Success = false,
                        Message = "Keine Codes zum Registrieren vorhanden",
                        StudentCodesCount = 0
                    };
                }

                // Sende an Server
                var response = await _httpClient.PostAsJsonAsync("api/students/register", studentCodeDtos);
                
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    
                    _logger.LogInformation("Codes erfolgreich registriert");
                    
                    // Markiere Students als hochgeladen
                    if (dataService != null)
                    {
                        // As in PublishOfferingsAsync, only students with a code get the shared
                        // timestamp, matching exactly the codes that were posted.
                        var now = DateTime.Now;
                        foreach (var student in students.Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode)))
                        {
                            student.OnlineRegistrationUploadedAt = now;
                            await dataService.UpdateStudentAsync(student);
                        }
                        _logger.LogInformation("OnlineRegistrationUploadedAt aktualisiert für {Count} Kinder", studentCodeDtos.Count());
                    }
                    
                    // Count is left at its default here; only StudentCodesCount reports what was
                    // registered.
                    return new PublishOfferingsResult
                    {
                        Success = true,
                        Message = $"Erfolgreich registriert: {studentCodeDtos.Count()} Codes",
                        StudentCodesCount = studentCodeDtos.Count()
                    };
                }
                else
                {
                    // The body is logged and only the status code reaches the caller.
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Registrieren: {Error}", error);
                    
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
        /// Hole veröffentlichte Angebote mit Anmeldungs-Statistiken vom Server
        /// </summary>
        public async Task<List<PublishedOfferingWithStatsDto>> GetPublishedOfferingsWithStatsAsync()
        {
            // Behaves differently from the other readers. A non-success status gives an empty
            // list, but an exception is logged and then rethrown to the caller.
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
                // throw; rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Hole Statistiken
        /// </summary>
        public async Task<ServerStatsDto> GetStatsAsync()
        {
            // Returns null both for a non-success status and for an exception; only the exception
            // is logged.
            try
            {
                var response = await _httpClient.GetAsync("api/stats");
                
                if (response.IsSuccessStatusCode)
                {
                    // A JSON null body also yields null here.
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
        /// Hole die aktuelle Configuration vom Server
        /// </summary>
        public async Task<OnlineParentAppConfigurationDto> GetServerConfigurationAsync()
        {
            // Null covers four cases: non-success status, missing "configuration" key, a value
            // that is not a JsonElement, and any exception.
            try
            {
                _logger.LogInformation("Rufe aktuelle Server-Configuration ab");
                
                var response = await _httpClient.GetAsync("api/configuration");
                
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    
                    // The server wraps the settings in a "configuration" property. Its raw text is
                    // parsed again with case-insensitive matching, so for example
                    // "showOfferingTimes" fills ShowOfferingTimes.
                    if (result.ContainsKey("configuration"))
                    {
                        var configData = result["configuration"];
                        if (configData is System.Text.Json.JsonElement jsonElement)
                        {
                            // Deserialize returns null when the property holds JSON null, so a
                            // success log can still be followed by a null return.
                            var config = System.Text.Json.JsonSerializer.Deserialize<OnlineParentAppConfigurationDto>(
                                jsonElement.GetRawText(),
                                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                            );
                            
                            _logger.LogInformation("Server-Configuration erfolgreich abgerufen");
                            return config;
                        }
                    }
                    
                    // Reached when the key is absent or its value is not a JsonElement.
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
        /// Synchronisiere Configuration mit Server - nur aktualisieren wenn sich was geändert hat
        /// </summary>
        public async Task<ConfigurationSyncResult> SyncConfigurationAsync()
        {
            // Failures never throw out of this method; they come back as Success false with
            // Updated false.
            try
            {
                _logger.LogInformation("Synchronisiere Configuration mit Server");
                
                // Konvertiere Configuration zu DTO
                var configDto = OnlineParentAppConfigurationDto.FromConfiguration(Configuration);
                
                // Logs four of the DTO's display flags before sending, which lets the log be
                // compared with the server's answer.
                _logger.LogInformation("Sende Configuration: ShowTimes={ShowTimes}, ShowRooms={ShowRooms}, ShowTeachers={ShowTeachers}, AllowGaps={AllowGaps}",
                    configDto.ShowOfferingTimes, configDto.ShowOfferingRooms, configDto.ShowOfferingTeachers, configDto.AllowGapsInSelection);
                
                // Logge JSON für Debug
                var configJson = System.Text.Json.JsonSerializer.Serialize(configDto);
                // Default serializer options keep PascalCase property names and write no
                // indentation or line breaks, which matters because this same string is placed in
                // a header below.
                _logger.LogInformation("Configuration JSON: {Json}", configJson);
                
                // Sende als Header (da Content-Type Header Probleme bereitet)
                var request = new HttpRequestMessage(HttpMethod.Post, "api/configuration/sync");
                request.Headers.Add("X-Configuration", configJson);
                
                // Vollständige URL (relativ zur BaseAddress) für das Log
                var fullUrl = new Uri(_httpClient.BaseAddress, request.RequestUri);
                // fullUrl only feeds the log; SendAsync resolves the relative RequestUri against
                // BaseAddress in the same way.
                _logger.LogInformation("=== REQUEST DEBUG ===");
                _logger.LogInformation("Full URL: {FullUrl}", fullUrl);
                _logger.LogInformation("BaseAddress: {BaseAddress}", _httpClient.BaseAddress);
                _logger.LogInformation("RequestUri: {RequestUri}", request.RequestUri);
                _logger.LogInformation("Method: {Method}", request.Method);
                _logger.LogInformation("====================");
                
                // Uses SendAsync with an explicit message so the per-request header can be added;
                // the default X-API-Key header is still applied.
                var response = await _httpClient.SendAsync(request);
                
                _logger.LogInformation("Response Status: {StatusCode}", response.StatusCode);
                
                // Only a 2xx response counts as success. The optional fields below keep their
                // defaults when the server leaves them out.
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    
                    // If "updated" is present but not a JSON boolean, GetBoolean throws and the
                    // catch reports a failure.
                    bool updated = false;
                    if (result.ContainsKey("updated") && result["updated"] is System.Text.Json.JsonElement updatedElem)
                    {
                        updated = updatedElem.GetBoolean();
                    }
                    
                    // GetString returns null for a JSON null, so Message can be null even though a
                    // default text is set here.
                    string message = "Configuration unverändert";
                    if (result.ContainsKey("message") && result["message"] is System.Text.Json.JsonElement msgElem)
                    {
                        message = msgElem.GetString();
                    }
                    
                    _logger.LogInformation("Configuration synchronisiert: {Message}", message);
                    
                    return new ConfigurationSyncResult
                    {
                        Success = true,
                        Updated = updated,
                        Message = message
                    };
                }
                else
                {
                    // The body is logged and the caller sees only the status code.
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Synchronisieren: {Error}", error);
                    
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
                // Covers a header value rejected by Headers.Add as well as network and parsing
                // errors.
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
        /// Ziehe alle Anmeldungen zurück (behält Angebote)
        /// </summary>
        public async Task<RetractAllResult> RetractAllSelectionsAsync(
            bool includeStudentCodes,
            IDataService dataService = null,
            List<Student> students = null)
        {
            // Deletes selections on the server but keeps the published offerings; the code reset
            // below is the only local change.
            try
            {
                _logger.LogInformation("Ziehe alle Anmeldungen zurück (includeStudentCodes={IncludeCodes})", includeStudentCodes);

                // A bool interpolates as "True" or "False", so the query reads
                // includeStudentCodes=True or includeStudentCodes=False.
                var url = $"api/selections/retract-all?includeStudentCodes={includeStudentCodes}";
                // DELETE with no body; the choice is carried only in the query string.
                var response = await _httpClient.DeleteAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    
                    _logger.LogInformation("Alle Anmeldungen erfolgreich zurückgezogen");
                    
                    // Counters stay 0 when the server omits them or sends a non-JsonElement value.
                    var deletedSelections = 0;
                    var deletedCodes = 0;
                    
                    if (result.ContainsKey("deletedSelections"))
                    {
                        var selectionsValue = result["deletedSelections"];
                        if (selectionsValue is System.Text.Json.JsonElement jsonElement)
                        {
                            // GetInt32 throws for a non-integer value, which sends the call to the
                            // catch and returns a failure.
                            deletedSelections = jsonElement.GetInt32();
                        }
                    }
                    
                    if (result.ContainsKey("deletedStudentCodes"))
                    {
                        var codesValue = result["deletedStudentCodes"];
                        if (codesValue is System.Text.Json.JsonElement jsonElement)
                        {
                            deletedCodes = jsonElement.GetInt32();
                        }
                    }
                    
                    // Setze OnlineRegistrationUploadedAt zurück auf null
                    if (dataService != null && students != null)
                    {
                        // Every student passed in is reset, whether or not they had a code and
                        // even when includeStudentCodes is false. Callers control the scope
                        // through the list they pass.
                        foreach (var student in students)
                        {
                            student.OnlineRegistrationUploadedAt = null;
                            await dataService.UpdateStudentAsync(student);
                        }
                        // Requires both dataService and students; if either is null, nothing local
                        // changes.
                        _logger.LogInformation("OnlineRegistrationUploadedAt zurückgesetzt für {Count} Kinder", students.Count);
                    }
                    
                    // DeletedOfferings is always 0 here because this endpoint keeps the offerings.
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
                    // On a non-success status the counters are not set and local timestamps stay
                    // untouched.
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Zurückziehen: {Error}", error);
                    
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
        /// Ziehe alle Angebote zurück (Löscht alles: Offerings, Selections, Codes)
        /// </summary>
        public async Task<RetractAllResult> RetractAllOfferingsAsync(
            bool includeStudentCodes,
            IDataService dataService = null,
            List<Student> students = null,
            List<Offering> offerings = null)
        {
            // Deletes offerings, selections and, on request, codes on the server. Local offering
            // and student timestamps are reset only after a 2xx answer.
            try
            {
                _logger.LogInformation("Ziehe alle Daten zurück (includeStudentCodes={IncludeCodes})", includeStudentCodes);

                // Same True/False query format as in RetractAllSelectionsAsync.
                var url = $"api/offerings/retract-all?includeStudentCodes={includeStudentCodes}";
                var response = await _httpClient.DeleteAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                    
                    _logger.LogInformation("Alle Daten erfolgreich zurückgezogen");
                    
                    // Each counter stays 0 unless its key is present and holds a JsonElement; a
                    // non-integer value throws and the method returns a failure.
                    var deletedOfferings = 0;
                    var deletedSelections = 0;
                    var deletedCodes = 0;
                    
                    if (result.ContainsKey("deletedOfferings"))
                    {
                        var offeringsValue = result["deletedOfferings"];
                        if (offeringsValue is System.Text.Json.JsonElement jsonElement)
                        {
                            deletedOfferings = jsonElement.GetInt32();
                        }
                    }
                    
                    if (result.ContainsKey("deletedSelections"))
                    {
                        var selectionsValue = result["deletedSelections"];
                        if (selectionsValue is System.Text.Json.JsonElement jsonElement)
                        {
                            deletedSelections = jsonElement.GetInt32();
                        }
                    }
                    
                    if (result.ContainsKey("deletedStudentCodes"))
                    {
                        var codesValue = result["deletedStudentCodes"];
                        if (codesValue is System.Text.Json.JsonElement jsonElement)
                        {
                            deletedCodes = jsonElement.GetInt32();
                        }
                    }
                    
                    // Setze Flags zurück auf null
                    if (dataService != null)
                    {
                        // Setze OnlinePublishedAt zurück auf null
                        if (offerings != null)
                        {
                            // Offerings are reset only when both dataService and offerings are
                            // given. Students are handled independently, so either list may be
                            // null on its own.
                            foreach (var offering in offerings)
                            {
                                offering.OnlinePublishedAt = null;
                                await dataService.UpdateOfferingAsync(offering);
                            }
                            _logger.LogInformation("OnlinePublishedAt zurückgesetzt für {Count} Angebote", offerings.Count);
                        }
                        
                        // Setze OnlineRegistrationUploadedAt zurück auf null
                        if (students != null)
                        {
                            // All passed students are reset regardless of includeStudentCodes.
                            foreach (var student in students)
                            {
                                student.OnlineRegistrationUploadedAt = null;
                                await dataService.UpdateStudentAsync(student);
                            }
                            _logger.LogInformation("OnlineRegistrationUploadedAt zurückgesetzt für {Count} Kinder", students.Count);
                        }
                    }
                    
                    // Unlike RetractAllSelectionsAsync, all three server counters are reported
                    // here.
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
                    // The body goes to the log and only the status code to the caller.
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Fehler beim Zurückziehen: {Error}", error);
                    
                    return new RetractAllResult
                    {
                        Success = false,
                        Message = $"Fehler beim Zurückziehen: {response.StatusCode}"
                    };
                }
            }
            catch (Exception ex)
            {
                // If a local update throws partway, earlier resets are already saved but the call
                // still reports failure.
                _logger.LogError(ex, "Fehler beim Zurückziehen der Daten");
                
                return new RetractAllResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message
                };
            }
        }
        
        /// <summary>
        /// Lists only non-zero counters. Example: Added 2, Updated 1, Deleted 0, Unchanged 5 and 20
        /// codes give "Angebote: 2 neu, 1 aktualisiert, 5 unverändert" plus "20 Codes registriert".
        /// When all four counters are 0, the offerings line reads "Keine Änderungen".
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
            
            var offeringsInfo = parts.Count > 0 ? "Angebote: " + string.Join(", ", parts) : "Keine Änderungen";
            
            return $"Erfolgreich synchronisiert!\n\n" +
                   $"• {offeringsInfo}\n" +
                   $"• {codesCount} Codes registriert";
        }
        
        /// <summary>
        /// The codes line appears only when codes were requested. Example: 12 selections with
        /// includeStudentCodes false give a single "12 Anmeldungen gelöscht" line, and the message
        /// then ends with a newline.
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
        /// Offerings and selections are always listed, even when 0; the codes line follows the same
        /// rule as in BuildRetractSelectionsMessage.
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
        /// Generiere API-Key aus Lizenz mit AES-256
        /// </summary>
        private string GenerateApiKeyFromLicense(string licenseKey, string licenseOwner)
        {
            // The key depends only on the owner name, so the same owner always yields the same key
            // and the value is stable across restarts.
            try
            {
                // Fallback: Wenn LicenceOwner fehlt, prüfe die Lizenz
                var ownerToEncode = licenseOwner;
                // The licence is read only when the owner is empty and a licence key exists. If
                // both are empty, ownerToEncode stays empty or null, and a null owner makes
                // GetBytes throw further down.
                if (string.IsNullOrEmpty(ownerToEncode) && !string.IsNullOrEmpty(licenseKey))
                {
                    try
                    {
                        // Any exception from reading the licence falls back to the owner
                        // "Unknown", which then gets its own fixed key. A reader that returns a
                        // null owner is not caught here and fails later at GetBytes.
                        var licenceReader = LicenceReader.TestLicence(licenseKey);
                        ownerToEncode = licenceReader.LicenceOwner;
                    }
                    catch
                    {
                        ownerToEncode = "Unknown";
                    }
                }

                using var aes = Aes.Create();
                // Aes accepts only 16, 24 or 32-byte keys, so the string must keep exactly 32
                // UTF-8 bytes to stay AES-256; any other length makes the setter throw.
                aes.Key = Encoding.UTF8.GetBytes("YOUR-32-CHAR-API-KEY-SECRET-HERE"); // 32 Zeichen, symmetrisch zum Server
                // ECB uses no IV, so encryption is deterministic, and mode and padding must match
                // what the server uses for the same key.
                aes.Mode = CipherMode.ECB;
                // PKCS7 pads to whole 16-byte blocks. An owner of 10 UTF-8 bytes becomes 16
                // encrypted bytes (24 Base64 characters); an owner of 16 or 20 bytes becomes 32
                // bytes (44 characters), because a full block of padding is added when the length
                // is already a multiple of 16.
                aes.Padding = PaddingMode.PKCS7;
                
                using var encryptor = aes.CreateEncryptor();
                var ownerBytes = Encoding.UTF8.GetBytes(ownerToEncode);
                // TransformFinalBlock encrypts and pads the whole owner in one call, so no further
                // blocks are expected.
                var encryptedBytes = encryptor.TransformFinalBlock(ownerBytes, 0, ownerBytes.Length);
                
                // Base64 output uses only letters, digits, +, / and =, all of which are valid in
                // an HTTP header value.
                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so a key that cannot be built stops the constructor
                // instead of leaving a client without a valid header.
                _logger.LogError(ex, "Fehler beim Generieren des API-Keys");
                throw;
            }
        }
    }

}
