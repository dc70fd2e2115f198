/*
 * Talks to the parent portal's document endpoints over one injected HttpClient: PublishAsync posts
 * a multipart form with a JSON meta part and the file bytes, DeleteAsync withdraws a document by
 * id, and GetDocumentsAsync lists document metadata. The constructor sets the client's BaseAddress
 * and the X-API-Key header, which all three methods rely on when they call relative paths under
 * api/documents. Publishing and deleting report failures in their result objects instead of
 * throwing, while listing rethrows every error to the caller. The classes after the service carry
 * data only; DocumentProtectionInfo is read to add protection fields to the meta part.
 */
using GTP.Config;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GTP.Services
{
    /// <summary>
    /// DTO fuer das Zurueckziehen eines Online-Dokuments vom Server
    /// </summary>
    public class DeleteDocumentResult
    {
        /// <summary>
        /// Also true when the server answers 404, as DeleteAsync counts that as withdrawn. Message
        /// is filled only on failure.
        /// </summary>
        public bool Success { get; set; }
        public string Id { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// DTO fuer ein vom Server abgerufenes Online-Dokument (nur Metadaten)
    /// </summary>
    public class OnlineDocumentDto
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Nullable, so a field missing from the server JSON deserializes to null instead of 0.
        /// </summary>
        public int? AudienceCount { get; set; }
        /// <summary>
        /// Nullable for the same reason: a missing date stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>
    /// API-Client fuer den Administrations-Endpunkt zum Hochladen von Dokumenten
    /// </summary>
    public class DocumentApiService
    {
        /// <summary>
        /// The constructor changes this injected client. HttpClient allows BaseAddress to be set
        /// only before the first request, so the client passed in must not have been used yet.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<DocumentApiService> _logger;

        public DocumentApiService(
            HttpClient httpClient,
            ILogger<DocumentApiService> logger,
            IConfigurationService configurationService,
            OnlineParentAppApiClient onlineParentAppApiClient)
        {
            _httpClient = httpClient;
            _logger = logger;
            // Only null falls back to the default URL. An empty string is kept, becomes "/" in the
            // next step and then makes the Uri constructor throw, because "/" is not an absolute
            // address.
            var apiBaseUrl = configurationService.Configuration.OnlineParentAppUrl ?? "https://support-portal.example/online";
            // The trailing slash decides how relative paths resolve. With a base ending in
            // /online, "api/documents" replaces that last segment; with /online/ it becomes
            // /online/api/documents.
            if (!apiBaseUrl.EndsWith("/"))
            {
                apiBaseUrl += "/";
            }

            _httpClient.BaseAddress = new Uri(apiBaseUrl);
            // A default header, so every request from this client carries the key without further
            // code.
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", onlineParentAppApiClient.ApiKey);

            _logger.LogInformation("DocumentApiService initialisiert (BaseAddress: {BaseAddress})", _httpClient.BaseAddress);
        }

        /// <summary>
        /// The content bytes are sent as given. A protection object only adds metadata; nothing is
        /// encrypted in this method.
        /// </summary>
        public async Task<PublishDocumentResult> PublishAsync(
            string title,
            string fileName,
            string contentType,
            byte[] content,
            IReadOnlyCollection<string> audienceCodes,
            string note,
            DocumentProtectionInfo protection = null)
        {
            try
            {
                // The audience is logged as ALL when audienceCodes is null, otherwise as the
                // number of codes.
                _logger.LogInformation(
                    "Veröffentliche Online-Dokument \"{Title}\" (Audience: {Audience}, Verschlüsselt: {Encrypted})",
                    title,
                    audienceCodes == null ? "ALL" : $"{audienceCodes.Count} Code(s)",
                    protection != null);

                // A null audience becomes the string "ALL", while a collection is serialized as a
                // JSON array, so an empty collection stays []. A note that is empty or whitespace
                // becomes JSON null.
                var metaObj = new Dictionary<string, object>
                {
                    ["title"] = title,
                    ["fileName"] = fileName,
                    ["contentType"] = contentType,
                    ["audience"] = audienceCodes != null ? (object)audienceCodes : "ALL",
                    ["note"] = string.IsNullOrWhiteSpace(note) ? null : note
                };

                // Adds a nested protection object with encrypted set to true. The salt and hash
                // are sent exactly as the caller supplied them.
                if (protection != null)
                {
                    metaObj["protection"] = new Dictionary<string, object>
                    {
                        ["encrypted"] = true,
                        ["emailHashSalt"] = protection.EmailHashSalt,
                        ["emailHash"] = protection.EmailHash
                    };
                }

                var meta = JsonSerializer.Serialize(metaObj);

                using var multipart = new MultipartFormDataContent();
                // The meta part is UTF-8 JSON named meta. The file part below is named file and
                // uses the caller's content type; an invalid type makes MediaTypeHeaderValue
                // throw, which ends in the outer catch.
                var metaContent = new StringContent(meta, Encoding.UTF8, "application/json");
                multipart.Add(metaContent, "meta");

                var byteContent = new ByteArrayContent(content);
                byteContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                multipart.Add(byteContent, "file", fileName);

                var response = await _httpClient.PostAsync("api/documents", multipart);

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx reply whose body is not JSON throws here and ends as a failed result.
                    // ToString turns a numeric id such as 42 into "42", and a missing id leaves Id
                    // null.
                    var json = await response.Content.ReadFromJsonAsync<JsonElement>();
                    string id = null;
                    if (json.TryGetProperty("id", out var idProp))
                    {
                        id = idProp.ToString();
                    }
                    _logger.LogInformation("Online-Dokument erfolgreich veröffentlicht (Id: {Id})", id);
                    return new PublishDocumentResult
                    {
                        Success = true,
                        Id = id,
                        Message = "Dokument erfolgreich veröffentlicht"
                    };
                }

                // The error body goes only to the log. The caller sees the status name, for
                // example "Fehler beim Veröffentlichen: BadRequest".
                var err = await response.Content.ReadAsStringAsync();
                _logger.LogError("Fehler beim Veröffentlichen des Online-Dokuments: {Error}", err);
                return new PublishDocumentResult
                {
                    Success = false,
                    Message = $"Fehler beim Veröffentlichen: {response.StatusCode}"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Veröffentlichen des Online-Dokuments");
                return new PublishDocumentResult
                {
                    Success = false,
                    Message = "Fehler: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Zieht ein veröffentlichtes Dokument vom Server zurück.
        /// </summary>
        public async Task<DeleteDocumentResult> DeleteAsync(string id)
        {
            try
            {
                _logger.LogInformation("Ziehe Online-Dokument {Id} zurück", id);

                // Escaping keeps characters such as a slash or a space in the id from changing the
                // path. A null id makes EscapeDataString throw, which is turned into a failed
                // result below.
                var response = await _httpClient.DeleteAsync($"api/documents/{Uri.EscapeDataString(id)}");

                // A 404 counts as success because the document is then no longer on the server,
                // which is the goal of withdrawing it.
                if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _logger.LogInformation("Online-Dokument {Id} zurückgezogen (Status {Status})", id, (int)response.StatusCode);
                    return new DeleteDocumentResult
                    {
                        Success = true,
                        Id = id
                    };
                }

                // The body is logged, and the message gives the status, for example "Fehler beim
                // Zurückziehen: Forbidden".
                var err = await response.Content.ReadAsStringAsync();
                _logger.LogError("Fehler beim Zurückziehen des Online-Dokuments {Id}: {Error}", id, err);
                return new DeleteDocumentResult
                {
                    Success = false,
                    Id = id,
                    Message = $"Fehler beim Zurückziehen: {response.StatusCode}"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Zurückziehen des Online-Dokuments {Id}", id);
                return new DeleteDocumentResult
                {
                    Success = false,
                    Id = id,
                    Message = "Fehler: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Ruft alle aktuell auf dem Server veröffentlichten Online-Dokumente ab (nur Metadaten)
        /// </summary>
        public async Task<List<OnlineDocumentDto>> GetDocumentsAsync()
        {
            try
            {
                _logger.LogInformation("Rufe veröffentlichte Online-Dokumente ab");

                var response = await _httpClient.GetAsync("api/documents");

                if (response.IsSuccessStatusCode)
                {
                    // Case-insensitive matching lets JSON keys such as id or title fill Id and
                    // Title. A body of literal null yields an empty list instead of null.
                    var documents = await response.Content.ReadFromJsonAsync<List<OnlineDocumentDto>>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    _logger.LogInformation("{Count} Online-Dokumente abgerufen", documents?.Count ?? 0);
                    return documents ?? new List<OnlineDocumentDto>();
                }

                _logger.LogError("Fehler beim Abrufen der Online-Dokumente: {StatusCode}", response.StatusCode);
                // Thrown inside the try, so the catch below logs it a second time before
                // rethrowing it.
                throw new InvalidOperationException($"Server-Fehler beim Abrufen der Dokumente: {response.StatusCode}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Abrufen der Online-Dokumente");
                // The bare throw keeps the original stack trace. Unlike publish and delete,
                // listing leaves error handling to the caller.
                throw;
            }
        }
    }

    /// <summary>
    /// Id stays null when a successful reply has no id property; Message is always set.
    /// </summary>
    public class PublishDocumentResult
    {
        public bool Success { get; set; }
        public string Id { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Init-only, so the salt and hash are fixed once the object is created and are copied into the
    /// meta JSON as they are.
    /// </summary>
    public class DocumentProtectionInfo
    {
        public string EmailHashSalt { init; get; }
        public string EmailHash { init; get; }
    }

    public class DocumentEncryptionResult
    {
        public byte[] EncryptedBytes { init; get; }
        public string EmailHashSalt { init; get; }
        public string EmailHash { init; get; }
    }
}
