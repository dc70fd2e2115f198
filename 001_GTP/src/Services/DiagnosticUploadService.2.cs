/*
 * Sends a diagnostic ZIP file to a fixed support endpoint as a multipart POST and turns every
 * outcome into an UploadResult instead of throwing. UploadDiagnosticPackage checks the file,
 * creates one HttpClient per call with an API key header, attaches the file and the non-empty
 * metadata fields, posts, then maps the JSON body, the HTTP status or the caught exception to a
 * German user message. Progress is reported at three fixed points rather than per byte.
 * TestConnection is a separate reachability probe that shares only the static logger.
 */
using Serilog;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace GTP.Services
{
    /// <summary>
    /// Service for uploading diagnostic packages to the support server
    /// </summary>
    public class DiagnosticUploadService
    {
        private static readonly ILogger Logger = Log.ForContext<DiagnosticUploadService>();
        private const string API_ENDPOINT = "https://support.example/api/upload-diagnostic.php";
        private const string API_KEY = "YOUR_API_KEY";
        /// <summary>
        /// Used as HttpClient.Timeout for the upload; when it elapses the client raises
        /// TaskCanceledException, which the first catch below turns into the timeout message.
        /// </summary>
        private const int TIMEOUT_SECONDS = 300; // 5 minutes

        /// <summary>
        /// Upload diagnostic package to the server
        /// </summary>
        /// <param name="filePath">Path to the diagnostic ZIP file</param>
        /// <param name="metadata">Diagnostic metadata</param>
        /// <param name="progressCallback">Optional progress callback (0.0 - 1.0)</param>
        /// <returns>Upload result with success status and message</returns>
        public async Task<UploadResult> UploadDiagnosticPackage(
            string filePath,
            DiagnosticMetadata metadata,
            Action<double> progressCallback = null)
        {
            // Every path out of this try returns an UploadResult; exceptions, including a
            // NullReferenceException when metadata is null, end in one of the three catch blocks.
            try
            {
                // A missing file returns before any client is created, so the progress callback is
                // never invoked in this case.
                if (!File.Exists(filePath))
                {
                    Logger.Error("Diagnostic file does not exist: {FilePath}", filePath);
                    return new UploadResult
                    {
                        Success = false,
                        ErrorMessage = "Die Diagnose-Datei wurde nicht gefunden."
                    };
                }

                // Size is logged in megabytes with the fraction kept, e.g. 5,242,880 bytes / 1024
                // / 1024 = 5.0.
                var fileInfo = new FileInfo(filePath);
                Logger.Information("Starting diagnostic upload: {FileName}, Size: {Size} MB",
                    fileInfo.Name, fileInfo.Length / 1024.0 / 1024.0);

                using var httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(TIMEOUT_SECONDS)
                };

                // Add API key to header
                httpClient.DefaultRequestHeaders.Add("X-API-Key", API_KEY);

                // Disposing the multipart content at method end also disposes the parts added to
                // it, including the stream opened on the file.
                using var content = new MultipartFormDataContent();

                // Add file
                var fileContent = new StreamContent(File.OpenRead(filePath));
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                content.Add(fileContent, "diagnostic_file", Path.GetFileName(filePath));

                // Add metadata
                if (!string.IsNullOrEmpty(metadata.Version))
                    content.Add(new StringContent(metadata.Version), "version");

                // Text fields are added only when non-empty, so a null or empty value means the
                // form field is absent, not blank.
                if (!string.IsNullOrEmpty(metadata.LicenseOwner))
                    content.Add(new StringContent(metadata.LicenseOwner), "license_owner");

                if (!string.IsNullOrEmpty(metadata.MachineName))
                    content.Add(new StringContent(metadata.MachineName), "machine_name");

                // The flag is sent only when true, as the literal "true"; false leaves the field
                // out entirely.
                if (metadata.IncludesDatabase)
                    content.Add(new StringContent("true"), "includes_database");

                // Progress values are fixed milestones: 0.1 before sending, 0.9 once the response
                // arrives, 1.0 after its body is read. If the send throws, the caller has seen
                // only 0.1.
                progressCallback?.Invoke(0.1);

                // Send request
                Logger.Information("Sending POST request to {Endpoint}", API_ENDPOINT);
                var response = await httpClient.PostAsync(API_ENDPOINT, content);

                progressCallback?.Invoke(0.9);

                // The body is read and logged for every status, so error responses are logged with
                // their content too.
                var responseContent = await response.Content.ReadAsStringAsync();
                Logger.Information("Upload response: StatusCode={StatusCode}, Content={Content}",
                    response.StatusCode, responseContent);

                progressCallback?.Invoke(1.0);

                // Parse response
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Invalid JSON, a non-boolean success value or a non-string filename or
                        // error all throw and land in the parse catch below.
                        var jsonResponse = JsonDocument.Parse(responseContent).RootElement;

                        // Success needs a success property holding JSON true; a missing property
                        // or false goes to the error branch.
                        if (jsonResponse.TryGetProperty("success", out var successProp) && successProp.GetBoolean())
                        {
                            // A missing filename still gives a successful result, with Filename
                            // null.
                            var filename = jsonResponse.TryGetProperty("filename", out var filenameProp)
                                ? filenameProp.GetString() : null;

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
                            // The server's error text is used when present, otherwise a generic
                            // unknown-error text, and is prefixed for the user.
                            var error = jsonResponse.TryGetProperty("error", out var errorProp)
                                ? errorProp.GetString() : "Unbekannter Fehler";

                            Logger.Warning("Upload failed: {Error}", error);

                            return new UploadResult
                            {
                                Success = false,
                                ErrorMessage = $"Upload fehlgeschlagen: {error}"
                            };
                        }
                    }
                    catch (Exception parseEx)
                    {
                        // A 2xx response whose body is not the expected JSON still counts as a
                        // failed upload.
                        Logger.Error(parseEx, "Failed to parse upload response");
                        return new UploadResult
                        {
                            Success = false,
                            ErrorMessage = "Fehler beim Verarbeiten der Server-Antwort."
                        };
                    }
                }
                else
                {
                    // Handle HTTP errors
                    string errorMessage = response.StatusCode switch
                    {
                        System.Net.HttpStatusCode.Unauthorized => "Authentifizierung fehlgeschlagen (ungültiger API-Key).",
                        System.Net.HttpStatusCode.TooManyRequests => "Zu viele Anfragen. Bitte versuchen Sie es später erneut.",
                        System.Net.HttpStatusCode.RequestEntityTooLarge => "Die Datei ist zu groß für den Upload.",
                        _ => $"Upload fehlgeschlagen (HTTP {(int)response.StatusCode})."
                    };

                    // Codes 401, 429 and 413 get dedicated texts; any other non-2xx code falls
                    // back to a message with its number, e.g. 500 gives "Upload fehlgeschlagen
                    // (HTTP 500)."
                    Logger.Warning("Upload failed with status {StatusCode}: {ErrorMessage}",
                        response.StatusCode, errorMessage);

                    return new UploadResult
                    {
                        Success = false,
                        ErrorMessage = errorMessage
                    };
                }
            }
            catch (TaskCanceledException timeoutEx)
            {
                // HttpClient reports its timeout as TaskCanceledException; this catch precedes the
                // general one so that case gets the timeout-specific text.
                Logger.Error(timeoutEx, "Upload timed out");
                return new UploadResult
                {
                    Success = false,
                    ErrorMessage = "Upload-Zeitüberschreitung. Die Datei ist möglicherweise zu groß oder die Verbindung zu langsam."
                };
            }
            catch (HttpRequestException httpEx)
            {
                // Connection-level failures surface as HttpRequestException, and its message is
                // passed into the user text.
                Logger.Error(httpEx, "HTTP request failed during upload");
                return new UploadResult
                {
                    Success = false,
                    ErrorMessage = $"Netzwerkfehler beim Upload: {httpEx.Message}"
                };
            }
            catch (Exception ex)
            {
                // Anything else, such as a null metadata argument or a file that cannot be opened,
                // is reported with the exception message.
                Logger.Error(ex, "Unexpected error during diagnostic upload");
                return new UploadResult
                {
                    Success = false,
                    ErrorMessage = $"Unerwarteter Fehler: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Test server connectivity without uploading
        /// </summary>
        /// <returns>True if server is reachable</returns>
        public async Task<bool> TestConnection()
        {
            try
            {
                // Short 10-second probe of the support host root, sent without the API key header.
                using var httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };

                var response = await httpClient.GetAsync("https://support.example");
                // Only a 2xx status counts as reachable; exceptions, timeouts included, are logged
                // and also return false.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Connection test failed");
                return false;
            }
        }

        /// <summary>
        /// Upload result information
        /// </summary>
        public class UploadResult
        {
            /// <summary>
            /// Set true only by the JSON success branch, which also fills Message and Filename;
            /// failure results fill ErrorMessage instead.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; }
            public string ErrorMessage { get; set; }
            public string Filename { get; set; }
        }

        /// <summary>
        /// Diagnostic metadata
        /// </summary>
        public class DiagnosticMetadata
        {
            public string Version { get; set; }
            public string LicenseOwner { get; set; }
            public string MachineName { get; set; }
            public bool IncludesDatabase { get; set; }
        }
    }
}
