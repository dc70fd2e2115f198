/*
 * Sends the parent app server's announcement requests over HTTP. The constructor fixes the base
 * address from configuration and adds the API key header once, so every later call can use a
 * relative path and the same credentials. PublishAsync, DeactivateAsync and GetFeedUrlAsync never
 * throw; they log HTTP errors and exceptions and turn them into result objects with Success false.
 * GetAnnouncementsAsync logs and rethrows instead, so its callers must catch. The classes at the
 * end are the JSON shapes sent and received.
 */
using System.Net.Http.Json;
using GTP.Services.OnlineParentApp;
using GTP.Config;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GTP.Services;

/// <summary>
/// HTTP-Client fuer Online-Ankuendigungen (Absage/Ausfall fuer die Eltern-App) auf dem Online-Server.
/// Authentifizierung ueber den App-API-Key (X-API-Key).
/// </summary>
public class AnnouncementApiService
{
    /// <summary>
    /// Values expected in the type argument of PublishAsync; they are sent to the server unchanged.
    /// </summary>
    public const string TypeCancellation = "CANCELLATION";
    public const string TypeAnnouncement = "ANNOUNCEMENT";

    private readonly HttpClient _httpClient;
    private readonly ILogger<AnnouncementApiService> _logger;

    public AnnouncementApiService(
        HttpClient httpClient,
        ILogger<AnnouncementApiService> logger,
        IConfigurationService configurationService,
        OnlineParentAppApiClient onlineParentAppApiClient)
    {
        _httpClient = httpClient;
        _logger = logger;

        // A null configured address falls back to a built-in default. The trailing slash matters
        // because Uri resolution of a relative path replaces the last segment of a base without a
        // slash, so a base ending in "/online" would lose that segment.
        var serverUrl = configurationService.Configuration.OnlineParentAppUrl ?? "https://parentportal.example/online";
        if (!serverUrl.EndsWith("/"))
            serverUrl += "/";
        // The injected client is changed in place, so this base address and the API key header
        // added below apply to every request sent through that client instance.
        _httpClient.BaseAddress = new Uri(serverUrl);

        // API-Key-Authentifizierung (wie beim Online-Parent-App-Client).
        _httpClient.DefaultRequestHeaders.Add("X-API-Key", onlineParentAppApiClient.ApiKey);

        _logger.LogInformation("AnnouncementApiService initialisiert (BaseAddress: {BaseAddress})", _httpClient.BaseAddress);
    }

    /// <summary>
    /// Veroeffentlicht eine Online-Ankuendigung.
    /// </summary>
    public async Task<PublishAnnouncementResult> PublishAsync(string type, string title, string body, DateTime? validUntil = null)
    {
        try
        {
            _logger.LogInformation("Veröffentliche Online-Ankündigung (Typ: {Type})", type);

            // ValidUntil is sent as a date and time with a literal T and no time-zone part, so the
            // DateTime Kind is not carried over; a null stays null.
            var request = new PublishAnnouncementRequest
            {
                Type = type,
                Title = title,
                Body = body,
                ValidUntil = validUntil?.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            };

            // PostAsJsonAsync uses the System.Net.Http.Json web defaults, so property names go out
            // in camelCase.
            var response = await _httpClient.PostAsJsonAsync("api/announcements/publish", request);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<PublishAnnouncementResult>();
                _logger.LogInformation("Online-Ankündigung erfolgreich veröffentlicht (Id: {Id})", result?.Id);
                // If the body deserializes to null, the method returns a success built here, whose
                // Id stays 0.
                return result ?? new PublishAnnouncementResult { Success = true, Message = "Ankündigung erfolgreich veröffentlicht" };
            }

            // The error body is only logged; the caller sees only the status code in Message.
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("Fehler beim Veröffentlichen der Online-Ankündigung: {Error}", error);
            return new PublishAnnouncementResult { Success = false, Message = $"Fehler beim Veröffentlichen: {response.StatusCode}" };
        }
        catch (Exception ex)
        {
            // Any exception, including network failures and unreadable JSON in a success body,
            // becomes Success false carrying the exception message.
            _logger.LogError(ex, "Fehler beim Veröffentlichen der Online-Ankündigung");
            return new PublishAnnouncementResult { Success = false, Message = $"Fehler: {ex.Message}" };
        }
    }

    /// <summary>
    /// Ruft alle Online-Ankündigungen dieser Schule ab.
    /// </summary>
    public async Task<List<AnnouncementDto>> GetAnnouncementsAsync()
    {
        try
        {
            _logger.LogInformation("Rufe Online-Ankündigungen ab");

            var response = await _httpClient.GetAsync("api/announcements");
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<List<AnnouncementDto>>();
                _logger.LogInformation("{Count} Online-Ankündigungen abgerufen", result?.Count ?? 0);
                // A body that deserializes to null yields an empty list, so callers never receive
                // null on success.
                return result ?? new List<AnnouncementDto>();
            }

            _logger.LogError("Fehler beim Abrufen der Online-Ankündigungen: {StatusCode}", response.StatusCode);
            // This exception is caught by the handler below, logged a second time and rethrown, so
            // a server error appears twice in the log.
            throw new InvalidOperationException($"Server-Fehler beim Abrufen der Ankündigungen: {response.StatusCode}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Abrufen der Online-Ankündigungen");
            throw;
        }
    }

    /// <summary>
    /// Zieht eine veroeffentlichte Online-Ankuendigung zurueck.
    /// </summary>
    public async Task<DeactivateAnnouncementResult> DeactivateAsync(long id)
    {
        try
        {
            _logger.LogInformation("Deaktiviere Online-Ankündigung {Id}", id);

            // The POST has no content; the id travels only in the path.
            var response = await _httpClient.PostAsync($"api/announcements/{id}/deactivate", null);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<DeactivateAnnouncementResult>();
                _logger.LogInformation("Online-Ankündigung {Id} erfolgreich deaktiviert", id);
                // The fallback echoes the requested id, because there is no server-supplied result
                // to take it from.
                return result ?? new DeactivateAnnouncementResult { Success = true, Id = id };
            }

            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("Fehler beim Deaktivieren der Online-Ankündigung {Id}: {Error}", id, error);
            return new DeactivateAnnouncementResult { Success = false, Id = id, Message = $"Fehler beim Zurückziehen: {response.StatusCode}" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Deaktivieren der Online-Ankündigung {Id}", id);
            return new DeactivateAnnouncementResult { Success = false, Id = id, Message = $"Fehler: {ex.Message}" };
        }
    }

    /// <summary>
    /// Ruft die RSS-Feed-URL der Schule ab.
    /// </summary>
    public async Task<AnnouncementFeedUrlResult> GetFeedUrlAsync()
    {
        try
        {
            _logger.LogInformation("Rufe Feed-URL ab");

            var response = await _httpClient.GetAsync("api/announcements/feed-url");
            if (response.IsSuccessStatusCode)
            {
                // Unlike PublishAsync, a null body here counts as failure, so FeedUrl is never
                // reported as a success without data.
                return await response.Content.ReadFromJsonAsync<AnnouncementFeedUrlResult>() ?? new AnnouncementFeedUrlResult { Success = false };
            }

            _logger.LogError("Fehler beim Abrufen der Feed-URL: {StatusCode}", response.StatusCode);
            return new AnnouncementFeedUrlResult { Success = false };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Abrufen der Feed-URL");
            return new AnnouncementFeedUrlResult { Success = false };
        }
    }
}

/// <summary>Request-DTO: Online-Ankuendigung veroeffentlichen.</summary>
public class PublishAnnouncementRequest
{
    public string Type { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    /// <summary>
    /// Carries the string preformatted by PublishAsync, or null when no end was given.
    /// </summary>
    public string ValidUntil { get; set; }
}

/// <summary>Response-DTO: Ergebnis der Veroeffentlichung.</summary>
public class PublishAnnouncementResult
{
    public bool Success { get; set; }
    public string Message { get; set; }

    /// <summary>Id der veroeffentlichten Meldung.</summary>
    public long Id { get; set; }

    public string FeedUrl { get; set; }
    public string Tenant { get; set; }
}

/// <summary>Response-DTO: Eine gespeicherte Online-Ankuendigung.</summary>
public class AnnouncementDto
{
    public long Id { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    /// <summary>
    /// Nullable, so a missing field deserializes to null rather than DateTime.MinValue.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    public DateTime? ValidUntil { get; set; }

    /// <summary>false = zurueckgezogen.</summary>
    public bool Active { get; set; }
}

/// <summary>Response-DTO: Ergebnis des Zurueckziehens einer Online-Ankuendigung.</summary>
public class DeactivateAnnouncementResult
{
    public bool Success { get; set; }

    /// <summary>Id der zurueckgezogenen Meldung.</summary>
    public long Id { get; set; }

    public string Message { get; set; }
}

/// <summary>Response-DTO: RSS-Feed-URL der Schule.</summary>
public class AnnouncementFeedUrlResult
{
    /// <summary>
    /// Also false when the request failed or the body was empty; FeedUrl, FeedToken and Tenant then
    /// stay null.
    /// </summary>
    public bool Success { get; set; }
    public string FeedUrl { get; set; }
    public string FeedToken { get; set; }
    public string Tenant { get; set; }
}
