namespace GTP.Services
{
    /// <summary>
    /// Result object for license renewal submission.
    /// </summary>
    public class LicenseRenewalResult
    {
        /// <summary>Indicates whether the renewal request was successful.</summary>
        public bool IsSuccess { get; private set; }
        
        /// <summary>Contains the message to display to the user.</summary>
        public string Message { get; private set; }
        
        /// <summary>Contains technical error details for logging (optional).</summary>
        public string ErrorDetails { get; private set; }

        /// <summary>
        /// This is created only through Success and Failure. On failure, Message holds the
        /// user-facing error text.
        /// </summary>
        private LicenseRenewalResult(bool isSuccess, string message, string errorDetails = null)
        {
            IsSuccess = isSuccess;
            Message = message;
            // The service's Failure calls never pass details, so this is null for every result it
            // returns.
            ErrorDetails = errorDetails;
        }

        /// <summary>
        /// Creates a successful result with a message for the user.
        /// </summary>
        public static LicenseRenewalResult Success(string message = "Bestellung erfolgreich übermittelt!")
            => new LicenseRenewalResult(true, message);

        /// <summary>
        /// Creates a failed result with an error message and optional technical details.
        /// </summary>
        public static LicenseRenewalResult Failure(string errorMessage, string errorDetails = null)
            => new LicenseRenewalResult(false, errorMessage, errorDetails);
    }
}
