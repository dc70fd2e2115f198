/*
 * Records the outcome of sending one email to one recipient; the two static factories set Success
 * and the address and stamp the time.
 */
namespace GTP.Services;

/// <summary>
/// Result of an email send operation
/// </summary>
public class EmailResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Left null by CreateSuccess; only CreateError fills it.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public string RecipientEmail { get; set; }
    /// <summary>
    /// Local clock time taken when the result is built, set for failures too.
    /// </summary>
    public DateTime SentAt { get; set; }
    
    public static EmailResult CreateSuccess(string recipientEmail)
    {
        return new EmailResult
        {
            Success = true,
            RecipientEmail = recipientEmail,
            SentAt = DateTime.Now
        };
    }
    
    public static EmailResult CreateError(string recipientEmail, string errorMessage)
    {
        return new EmailResult
        {
            Success = false,
            RecipientEmail = recipientEmail,
            ErrorMessage = errorMessage,
            SentAt = DateTime.Now
        };
    }
}
