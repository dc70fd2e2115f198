/*
 * Sends a zip file from disk to the support server as one multipart POST and turns every outcome,
 * including HTTP errors, unreadable replies and exceptions, into an UploadResult instead of
 * throwing. UploadDiagnosticPackage first checks the file. It then builds a form with the file
 * part and only the metadata fields that have values, posts it with a key header and reads the
 * JSON reply. The optional progress callback receives only the fixed steps 0.1, 0.9 and 1.0, never
 * byte-level progress. TestConnection is separate and reports only whether a GET on the server
 * root returns a success status. Each call creates and disposes its own HttpClient, so calls share
 * only the static constants and the logger.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;

namespace GTP.Services
{
    /// <summary>
    /// Service for uploading diagnostic packages to the support server
    /// </summary>
    public class DiagnosticUploadService
    {
        /// <summary>
        /// Static, so every instance logs through one logger tagged with this class as its source
        /// context.
        /// </summary>
        private static readonly ILogger Logger = Log.ForContext<DiagnosticUploadService>();
        private static readonly string API_ENDPOINT = Environment.GetEnvironmentVariable("GTP_DIAGNOSTIC_URL") ?? "https://support-portal.example/api/upload-diagnostic.php";
        /// <summary>
        /// Sent unchanged as the X-API-Key header on every upload. A 401 reply is mapped further
        /// down to the authentication error text.
        /// </summary>
        private const string API_KEY = "YOUR_DIAGNOSTIC_API_KEY"; // Must match server configuration
        /// <summary>
        /// Applies to the whole PostAsync call: 300 seconds, which is 5 minutes. When it runs out,
        /// HttpClient throws TaskCanceledException, which is handled as a timeout at the end of the
        /// upload method.
        /// </summary>
        private const int TIMEOUT_SECONDS = 300; // 5 minutes

        /// <summary>
        /// Upload result containing success status and server message
        /// </summary>
        public class UploadResult
        {
            /// <summary>
            /// True only when the HTTP status is a success and the JSON body also has success set
            /// to true. In that case Message and Filename are filled; on every failure only
            /// ErrorMessage is set.
            /// </summary>
            public bool Success { get; set; }
            public string? Message { get; set; }
            public string? ErrorMessage { get; set; }
            /// <summary>
            /// Name the server reports back for the stored package; null when the reply has no
            /// filename property.
            /// </summary>
            public string? Filename { get; set; }
        }

        /// <summary>
        /// Upload metadata
        /// </summary>
        public class DiagnosticMetadata
        {
            /// <summary>
            /// Each string field is added to the form only when it is neither null nor empty.
            /// IncludesDatabase adds a field only when true, so false is sent as the absence of
            /// that field.
            /// </summary>
            public string? Version { get; set; }
            public string? LicenseOwner { get; set; }
            public string? MachineName { get; set; }
            public bool IncludesDatabase { get; set; }
        }

        /// <summary>
        /// Upload a diagnostic package to the support server
        /// </summary>
        public async Task<UploadResult> UploadDiagnosticPackage(
            string filePath,
            DiagnosticMetadata metadata,
            Action<double>? progressCallback = null)
        {
            // Every path returns an UploadResult. The catches at the end go from
            // TaskCanceledException through HttpRequestException to Exception, because the general
            // catch must come last to let the specific ones match.
            try
            {
                // A missing file returns before any network work, and the progress callback is
                // never invoked in that case.
                if (!File.Exists(filePath))
                {
                    Logger.Error("Diagnostic file does not exist: {FilePath}", filePath);
                    return new UploadResult
                    {
                        Success = false,
                        ErrorMessage = "Die Diagnose-Datei wurde nicht gefunden."
                    };
                }

                var fileInfo = new FileInfo(filePath);
                // Bytes are divided by 1,048,576, so a 5,242,880-byte file is logged as 5.0 MB.
                Logger.Information("Starting diagnostic upload: {FileName}, Size: {Size} MB",
                    fileInfo.Name, fileInfo.Length / (1024.0 * 1024.0));

                using var httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(TIMEOUT_SECONDS)
                };

                // Add API key header
                httpClient.DefaultRequestHeaders.Add("X-API-Key", API_KEY);

                // Disposing the multipart content also disposes its parts, including the
                // StreamContent and the file stream it wraps, when the method leaves this scope.
                using var content = new MultipartFormDataContent();

                // Add file
                var fileStream = File.OpenRead(filePath);
                // The file is read while PostAsync sends the request, so the stream has to stay
                // open until then. Its lifetime is tied to the multipart content above.
                var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // The server receives the file under the form field diagnostic_file, with the
                // original file name taken from the path.
                content.Add(fileContent, "diagnostic_file", Path.GetFileName(filePath));

                // Add metadata
                if (!string.IsNullOrEmpty(metadata.Version))
                {
                    content.Add(new StringContent(metadata.Version), "version");
                }

                if (!string.IsNullOrEmpty(metadata.LicenseOwner))
                {
                    content.Add(new StringContent(metadata.LicenseOwner), "license_owner");
                }

                if (!string.IsNullOrEmpty(metadata.MachineName))
                {
                    content.Add(new StringContent(metadata.MachineName), "machine_name");
                }

                // Only the true case is sent, so the server sees no includes_database field when
                // the package has no database.
                if (metadata.IncludesDatabase)
                {
                    content.Add(new StringContent("true"), "includes_database");
                }

                // Report progress (10% for preparation)
                progressCallback?.Invoke(0.1);

                // Send request
                Logger.Information("Sending POST request to {Endpoint}", API_ENDPOINT);

                // No progress is reported while the bytes are being sent. The callback jumps
                // straight from 0.1 to 0.9 once the response has arrived.
                var response = await httpClient.PostAsync(API_ENDPOINT, content);

                // Report progress (90% after upload complete, waiting for response)
                progressCallback?.Invoke(0.9);

                // The body is read before the status is checked so that it is logged for both
                // successful and failed replies.
                var responseContent = await response.Content.ReadAsStringAsync();

                Logger.Information("Upload response: StatusCode={StatusCode}, Content={Content}",
                    response.StatusCode, responseContent);

                // Report progress (100% complete)
                progressCallback?.Invoke(1.0);

                // A 2xx status alone is not a success. The JSON body must also contain success set
                // to true.
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Parse throws on a body that is not JSON. GetBoolean throws when success
                        // is not a boolean. Both end in the catch below with the
                        // response-processing error text.
                        var jsonResponse = JsonDocument.Parse(responseContent);
                        var root = jsonResponse.RootElement;

                        if (root.TryGetProperty("success", out var successProp) && successProp.GetBoolean())
                        {
                            // A JSON null gives a null filename, and a missing property also gives
                            // null. A non-string value throws and is caught below.
                            var filename = root.TryGetProperty("filename", out var filenameProp)
                                ? filenameProp.GetString()
                                : null;

                            Logger.Information("Diagnostic upload successful: {Filename}", filename);

                            return new UploadResult
                            {
                                Success = true,
                                Message = "Diagnose-Paket wurde erfolgreich an den Support gesendet.",
                                Filename = filename
                            };
                        }
                        else
                        {
                            // A reply without an error property, or without success at all, uses
                            // the generic text. For example, {"success":false,"error":"quota"}
                            // becomes "Upload fehlgeschlagen: quota".
                            var error = root.TryGetProperty("error", out var errorProp)
                                ? errorProp.GetString()
                                : "Unbekannter Fehler";

                            Logger.Warning("Upload failed: {Error}", error);

                            return new UploadResult
                            {
                                Success = false,
                                ErrorMessage = $"Upload fehlgeschlagen: {error}"
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to parse upload response");

                        return new UploadResult
                        {
                            Success = false,
                            ErrorMessage = "Fehler beim Verarbeiten der Server-Antwort."
                        };
                    }
                }
                else
                {
                    // Three statuses get their own text; every other status shows its number, so a
                    // 500 reply becomes "Upload fehlgeschlagen (HTTP 500).".
                    var errorMessage = response.StatusCode switch
                    {
                        System.Net.HttpStatusCode.Unauthorized => "Authentifizierung fehlgeschlagen (ungültiger API-Key).",
                        System.Net.HttpStatusCode.TooManyRequests => "Zu viele Anfragen. Bitte versuchen Sie es später erneut.",
                        System.Net.HttpStatusCode.RequestEntityTooLarge => "Die Datei ist zu groß für den Upload.",
                        _ => $"Upload fehlgeschlagen (HTTP {(int)response.StatusCode})."
                    };

                    Logger.Warning("Upload failed with status {StatusCode}: {ErrorMessage}",
                        response.StatusCode, errorMessage);

                    return new UploadResult
                    {
                        Success = false,
                        ErrorMessage = errorMessage
                    };
                }
            }
            catch (TaskCanceledException ex)
            {
                // No cancellation token is passed in, so this catch is reached when the client
                // timeout set above runs out.
                Logger.Error(ex, "Upload timed out");
                return new UploadResult
                {
                    Success = false,
                    ErrorMessage = "Upload-Zeitüberschreitung. Die Datei ist möglicherweise zu groß oder die Verbindung zu langsam."
                };
            }
            catch (HttpRequestException ex)
            {
                // Covers failures to reach or talk to the server, such as connection errors. The
                // exception message is shown to the user as it is.
                Logger.Error(ex, "HTTP request failed during upload");
                return new UploadResult
                {
                    Success = false,
                    ErrorMessage = $"Netzwerkfehler beim Upload: {ex.Message}"
                };
            }
            catch (Exception ex)
            {
                // Catches everything else, including I/O or access errors that File.OpenRead
                // throws while opening the file.
                Logger.Error(ex, "Unexpected error during diagnostic upload");
                return new UploadResult
                {
                    Success = false,
                    ErrorMessage = $"Unerwarteter Fehler: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Test connection to the upload server
        /// </summary>
        public async Task<bool> TestConnection()
        {
            try
            {
                // Uses its own client with a 10-second limit, so the check stays short regardless
                // of the long upload timeout.
                using var httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };

                var response = await httpClient.GetAsync("https://support-portal.example");
                // Sends no API key, so this tests only whether the server can be reached. Any
                // non-2xx status or any exception gives false.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Connection test failed");
                return false;
            }
        }
    }
}
