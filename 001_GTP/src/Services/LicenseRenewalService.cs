/*
 * Sends a license order from the desktop client to a web shop as a form post and turns every
 * outcome into a LicenseRenewalResult with a German user message. SubmitRenewalRequestAsync first
 * validates the request through ValidateRequest and builds the form fields. It then posts them to
 * the contact endpoint with the shared HttpClient and reads the success and message properties of
 * the JSON reply. Network errors, timeouts, bad status codes and unreadable replies become failure
 * results rather than exceptions. The base address comes from the GTP_LICENCE_SHOP_URL environment
 * variable when set, else a built-in fallback, and CheckWebsiteAvailabilityAsync probes that same
 * address.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GTP.Services
{
    public class LicenseRenewalService : ILicenseRenewalService
    {
        // Static HttpClient für bessere Performance
        private static readonly HttpClient httpClient;
        private readonly ILogger<LicenseRenewalService> _logger;
        /// <summary>
        /// Read once when the type initializes, so later changes to the variable are not seen by
        /// this process. The endpoint is appended as plain text, so a base value ending in a slash
        /// yields a double slash.
        /// </summary>
        private static readonly string WEBSITE_BASE_URL = Environment.GetEnvironmentVariable("GTP_LICENCE_SHOP_URL") ?? "https://licence-shop.example";
        private const string CONTACT_ENDPOINT = "/contact.php";

        /// <summary>
        /// Runs once per process before first use. The timeout and User-Agent set here apply to
        /// every submission from any instance.
        /// </summary>
        static LicenseRenewalService()
        {
            httpClient = new HttpClient();
            // When this limit is exceeded, HttpClient raises a TaskCanceledException, which
            // SubmitRenewalRequestAsync turns into the timeout message.
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            httpClient.DefaultRequestHeaders.Add("User-Agent", "GanztagsplanerUI/2.1 (Windows; License Renewal Service)");
        }

        public LicenseRenewalService(ILogger<LicenseRenewalService> logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Submit a license renewal request to the website
        /// </summary>
        public async Task<LicenseRenewalResult> SubmitRenewalRequestAsync(LicenseRenewalRequest request)
        {
            try
            {
                _logger?.LogInformation("Starting license renewal request for {Institution}", request.Institution);

                // Validate request
                var validationResult = ValidateRequest(request);
                // Validation returns only the first failing rule, so the user sees one message at
                // a time and nothing is sent.
                if (!validationResult.IsValid)
                {
                    return LicenseRenewalResult.Failure(validationResult.ErrorMessage);
                }

                // Prepare form data
                var formData = new List<KeyValuePair<string, string>>
                {
                    new("form_type", "order"),
                    new("order_type", request.LicenseType),
                    new("institution", request.Institution),
                    new("firstname", request.FirstName),
                    new("lastname", request.LastName),
                    new("email", request.Email),
                    new("street", request.Street),
                    new("zipcode", request.ZipCode),
                    new("city", request.City)
                };

                // Add optional message
                if (!string.IsNullOrWhiteSpace(request.Message))
                {
                    // A blank or whitespace-only message is left out, so the server receives no
                    // message field at all.
                    formData.Add(new("message", request.Message));
                }

                // Encodes the pairs as application/x-www-form-urlencoded, percent-escaping umlauts
                // and special characters.
                var content = new FormUrlEncodedContent(formData);

                // Submit to website
                var response = await httpClient.PostAsync(WEBSITE_BASE_URL + CONTACT_ENDPOINT, content);

                // Any 2xx status counts as success. Other statuses fail with the numeric code and
                // without reading the body.
                if (response.IsSuccessStatusCode)
                {
                    var responseText = await response.Content.ReadAsStringAsync();
                    
                    try
                    {
                        var jsonResponse = JsonSerializer.Deserialize<JsonElement>(responseText);
                        
                        // Success needs a success property that is JSON true. A missing property
                        // or false goes to the error branch. A non-boolean value makes GetBoolean
                        // throw InvalidOperationException, which reaches the general catch rather
                        // than the JsonException one.
                        if (jsonResponse.TryGetProperty("success", out var successElement) && 
                            successElement.GetBoolean())
                        {
                            var successMessage = "Bestellung erfolgreich übermittelt!";
                            
                            if (jsonResponse.TryGetProperty("message", out var msgElement))
                            {
                                // A JSON null message keeps the default text, while a non-string
                                // value makes GetString throw into the general catch.
                                successMessage = msgElement.GetString() ?? successMessage;
                            }

                            _logger?.LogInformation("License renewal request successful for {Institution}", request.Institution);
                            return LicenseRenewalResult.Success(successMessage);
                        }
                        else
                        {
                            var errorMessage = "Unbekannter Server-Fehler";
                            
                            if (jsonResponse.TryGetProperty("message", out var msgElement))
                            {
                                errorMessage = msgElement.GetString() ?? errorMessage;
                            }

                            _logger?.LogWarning("License renewal request failed: {Error}", errorMessage);
                            return LicenseRenewalResult.Failure($"Server-Fehler: {errorMessage}");
                        }
                    }
                    catch (JsonException ex)
                    {
                        // Raised when the body is not valid JSON, for example an HTML page
                        // returned with a 2xx status.
                        _logger?.LogError(ex, "Failed to parse server response");
                        return LicenseRenewalResult.Failure("Unerwartete Server-Antwort. Bitte versuchen Sie es erneut.");
                    }
                }
                else
                {
                    _logger?.LogWarning("HTTP request failed with status {StatusCode}", response.StatusCode);
                    return LicenseRenewalResult.Failure($"Verbindungsfehler (HTTP {(int)response.StatusCode}). Bitte prüfen Sie Ihre Internetverbindung.");
                }
            }
            catch (HttpRequestException ex)
            {
                _logger?.LogError(ex, "HTTP request exception during license renewal");
                // Raised for connection problems such as DNS failure or a refused connection,
                // before any status code exists.
                return LicenseRenewalResult.Failure("Keine Internetverbindung. Bitte prüfen Sie Ihre Verbindung und versuchen Sie es erneut.");
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its 30-second timeout as TaskCanceledException, so this
                // branch gives the timeout text.
                _logger?.LogError(ex, "License renewal request timed out");
                return LicenseRenewalResult.Failure("Zeitüberschreitung. Bitte versuchen Sie es erneut.");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unexpected error during license renewal");
                // The exception text is passed to the user message as is.
                return LicenseRenewalResult.Failure($"Unerwarteter Fehler: {ex.Message}");
            }
        }

        /// <summary>
        /// Check if the license renewal service is available
        /// </summary>
        public async Task<bool> CheckWebsiteAvailabilityAsync()
        {
            try
            {
                // Uses its own client with a 10-second limit instead of the shared one, so this
                // probe lacks the shared User-Agent header. Any exception, including a timeout,
                // returns false.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);

                var response = await client.GetAsync(WEBSITE_BASE_URL);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. Lengths are counted on the
        /// values as given, so only Create guarantees they were trimmed first.
        /// </summary>
        private static ValidationResult ValidateRequest(LicenseRenewalRequest request)
        {
            if (request == null)
                return ValidationResult.Invalid("Anfrage ist leer");

            // Required fields
            if (string.IsNullOrWhiteSpace(request.LicenseType))
                return ValidationResult.Invalid("Lizenztyp ist erforderlich");
            
            // Case-sensitive: only the exact lower-case strings pass, so "Yearly" is rejected.
            if (request.LicenseType != "yearly" && request.LicenseType != "vollversion")
                return ValidationResult.Invalid("Ungültiger Lizenztyp");

            // The two-character minimum also applies to FirstName, LastName and City; Street needs
            // three.
            if (string.IsNullOrWhiteSpace(request.Institution) || request.Institution.Length < 2)
                return ValidationResult.Invalid("Name der Schule/Institution ist erforderlich");

            if (string.IsNullOrWhiteSpace(request.FirstName) || request.FirstName.Length < 2)
                return ValidationResult.Invalid("Vorname ist erforderlich");

            if (string.IsNullOrWhiteSpace(request.LastName) || request.LastName.Length < 2)
                return ValidationResult.Invalid("Nachname ist erforderlich");

            if (string.IsNullOrWhiteSpace(request.Email) || !IsValidEmail(request.Email))
                return ValidationResult.Invalid("Gültige E-Mail-Adresse ist erforderlich");

            if (string.IsNullOrWhiteSpace(request.Street) || request.Street.Length < 3)
                return ValidationResult.Invalid("Straße & Hausnummer ist erforderlich");

            if (string.IsNullOrWhiteSpace(request.ZipCode) || !IsValidGermanZipCode(request.ZipCode))
                return ValidationResult.Invalid("Gültige 5-stellige deutsche Postleitzahl ist erforderlich");

            if (string.IsNullOrWhiteSpace(request.City) || request.City.Length < 2)
                return ValidationResult.Invalid("Ort ist erforderlich");

            return ValidationResult.Valid();
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                // MailAddress throws on malformed input, which the catch turns into false.
                // Comparing Address with the input also rejects a display name with the address in
                // angle brackets, because Address then holds only the bracketed part.
                var mailAddress = new System.Net.Mail.MailAddress(email);
                return mailAddress.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsValidGermanZipCode(string zipCode)
        {
            // Exactly five digits with nothing before or after, so "1234" and "123456" both fail.
            return System.Text.RegularExpressions.Regex.IsMatch(zipCode, @"^\d{5}$");
        }
    }

    // Result object for validation
    internal class ValidationResult
    {
        public bool IsValid { get; private set; }
        public string ErrorMessage { get; private set; }

        private ValidationResult(bool isValid, string errorMessage = null)
        {
            IsValid = isValid;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// A valid result carries a null ErrorMessage, and only Invalid sets a message.
        /// </summary>
        public static ValidationResult Valid() => new(true);
        public static ValidationResult Invalid(string errorMessage) => new(false, errorMessage);
    }
}
