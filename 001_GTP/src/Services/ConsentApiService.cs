/*
 * Wraps the parent portal's consent endpoints over one HttpClient. The constructor sets the base
 * address and the API key header once, and every later call sends a relative path such as
 * "api/consents/topics" against that setup. PublishTopicsAsync posts the topic list and reports
 * any failure as a result object. GetTopicsAsync and GetStatusAsync return deserialized lists and
 * throw on errors. The three DTO classes at the end are the JSON shapes exchanged with those
 * endpoints.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GTP.Config;
using GTP.Services.OnlineParentApp;

namespace GTP.Services;

/// <summary>
/// Service für die Kommunikation mit dem Online-Elternportal (Einwilligungen).
/// </summary>
public class ConsentApiService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ConsentApiService> _logger;

    /// <summary>
    /// The injected HttpClient is changed in place, so its base address and default headers apply
    /// to every request this instance sends afterwards.
    /// </summary>
    public ConsentApiService(
        HttpClient httpClient,
        ILogger<ConsentApiService> logger,
        IConfigurationService configurationService,
        OnlineParentAppApiClient onlineParentAppApiClient)
    {
        _httpClient = httpClient;
        _logger = logger;

        // Basis-URL aus GTPClient-Konfiguration laden
        var cfg = configurationService.Configuration;
        // The fallback applies only when the setting is null; any non-null value is used as given.
        var baseUrl = cfg.OnlineParentAppUrl ?? "https://parentportal.example/online";
        // The trailing slash matters for relative URI resolution: with a base ending in "/online",
        // "api/consents/topics" would replace the "online" segment, whereas a base ending in
        // "/online/" keeps it and yields "/online/api/consents/topics".
        if (!baseUrl.EndsWith("/")) baseUrl += "/";
        _httpClient.BaseAddress = new Uri(baseUrl);

        // ApiKey global aus Konfiguration
        _httpClient.DefaultRequestHeaders.Add("X-API-Key", onlineParentAppApiClient.ApiKey);

        _logger.LogInformation(
            "ConsentApiService initialisiert (BaseAddress: {BaseAddress})",
            _httpClient.BaseAddress);
    }

    /// <summary>
    /// Veröffentlicht die Einwilligungs-Themen über die API.
    /// </summary>
    public async Task<PublishConsentTopicsResult?> PublishTopicsAsync(List<ConsentTopicDto> topics)
    {
        // This method never throws. Non-success responses and any exception, including a null
        // topics list failing at topics.Count, are turned into a result with Success false.
        try
        {
            _logger.LogInformation("Veröffentliche {Count} Einwilligungs-Themen", topics.Count);

            var response = await _httpClient.PostAsJsonAsync(
                "api/consents/topics/publish",
                topics);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<PublishConsentTopicsResult>();
                _logger.LogInformation(
                    "Einwilligungs-Themen erfolgreich veröffentlicht: {Active} aktiv",
                    result?.ActiveTopics ?? 0);
                // A success response whose body deserializes to null still counts as success; the
                // result is then built locally, with ActiveTopics set to the number of topics sent
                // and Tenant left null.
                return result ?? new PublishConsentTopicsResult
                {
                    Success = true,
                    Message = "Einwilligungs-Themen erfolgreich veröffentlicht",
                    ActiveTopics = topics.Count
                };
            }

            // The response body is only logged; the returned message carries just the status code.
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError(
                "Fehler beim Veröffentlichen der Einwilligungs-Themen: {Error}",
                error);
            return new PublishConsentTopicsResult
            {
                Success = false,
                Message = $"Fehler beim Veröffentlichen: {response.StatusCode}"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Veröffentlichen der Einwilligungs-Themen");
            return new PublishConsentTopicsResult
            {
                Success = false,
                Message = $"Fehler: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Ruft die veröffentlichten Einwilligungs-Themen ab.
    /// </summary>
    public async Task<List<ConsentTopicDto>> GetTopicsAsync()
    {
        // Unlike PublishTopicsAsync, failures propagate here, so callers must handle exceptions.
        try
        {
            _logger.LogInformation("Rufe veröffentlichte Einwilligungs-Themen ab");

            var response = await _httpClient.GetAsync("api/consents/topics");

            if (response.IsSuccessStatusCode)
            {
                var topics = await response.Content.ReadFromJsonAsync<List<ConsentTopicDto>>();
                _logger.LogInformation("{Count} Einwilligungs-Themen abgerufen", topics?.Count ?? 0);
                // A null body yields an empty list, so callers never receive null from a
                // successful call.
                return topics ?? new List<ConsentTopicDto>();
            }

            // The InvalidOperationException thrown below passes through the catch block, so it is
            // logged a second time there before being rethrown.
            _logger.LogError("Fehler beim Abrufen der Einwilligungs-Themen: {StatusCode}", response.StatusCode);
            throw new InvalidOperationException($"Server-Fehler beim Abrufen der Themen: {response.StatusCode}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Abrufen der Einwilligungs-Themen");
            throw;
        }
    }

    /// <summary>
    /// Ruft den Einwilligungs-Status ab (alle oder für einen Schüler).
    /// </summary>
    public async Task<List<ParentConsentStatusDto>> GetStatusAsync(string? studentCode = null)
    {
        try
        {
            _logger.LogInformation("Rufe Einwilligungs-Status ab");

            // A null, empty or whitespace studentCode requests the status of all students.
            // Otherwise the code is percent-encoded, so "A 1&b" becomes "A%201%26b" and cannot
            // break the query string.
            var url = string.IsNullOrWhiteSpace(studentCode)
                ? "api/consents/status"
                : $"api/consents/status?studentCode={Uri.EscapeDataString(studentCode)}";

            var response = await _httpClient.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                var status = await response.Content.ReadFromJsonAsync<List<ParentConsentStatusDto>>();
                _logger.LogInformation("{Count} Einwilligungs-Status-Einträge abgerufen", status?.Count ?? 0);
                return status ?? new List<ParentConsentStatusDto>();
            }

            _logger.LogError("Fehler beim Abrufen des Einwilligungs-Status: {StatusCode}", response.StatusCode);
            throw new InvalidOperationException($"Server-Fehler beim Abrufen des Status: {response.StatusCode}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Abrufen des Einwilligungs-Status");
            throw;
        }
    }
}

/// <summary>
/// DTO für Einwilligungs-Themen.
/// </summary>
public class ConsentTopicDto
{
    public string Key { get; set; }
    public string Title { get; set; }
    public string Text { get; set; }
}

/// <summary>
/// DTO für Elterneinwilligungs-Status (Antwort der API).
/// </summary>
public class ParentConsentStatusDto
{
    public string StudentCode { get; set; }
    public string ConsentKey { get; set; }
    public bool Granted { get; set; }
    public DateTime? GrantedAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public string? ConsentTextVersion { get; set; }
    public string? CurrentTopicVersion { get; set; }
}

/// <summary>
/// Ergebnis des Veröffentlichens von Einwilligungs-Themen.
/// </summary>
public class PublishConsentTopicsResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// This stays 0 on failure results, because the error paths set only Success and Message.
    /// </summary>
    public int ActiveTopics { get; set; }
    public string? Tenant { get; set; }
}
