/*
 * Declares the parent-mail contract: the two SMTP checks return a success flag with a message, and
 * each parent mail is built around one Student and returns an EmailResult. Optional PDF bytes
 * travel together with their file name.
 */
using GTP.Entities;

namespace GTP.Services;

/// <summary>
/// Sends the parent mails over SMTP.
/// </summary>
public interface IEmailService
{
    Task<(bool Success, string Message)> TestSmtpConnectionAsync();
    Task<(bool Success, string Message)> SendTestEmailAsync(string recipientEmail);
    Task<EmailResult> SendParentLetterAsync(Student student, byte[]? pdfAttachment = null, string? pdfFileName = null);
    /// <summary>
    /// Everything after registrationUrl defaults to null, so callers may send just the code and the
    /// URL.
    /// </summary>
    Task<EmailResult> SendOnlineRegistrationAsync(Student student, string registrationCode, string registrationUrl, byte[]? pdfAttachment = null, string? pdfFileName = null, string? qrCodeBase64 = null, string? registrationBaseUrl = null);
    Task<EmailResult> SendCancellationNoticeAsync(Student student, Offering offering, DateTime cancellationDate, string? additionalInformation = null);
    Task<EmailResult> SendPdfToParentAsync(Student student, string subject, string htmlBody, byte[] pdfAttachment, string pdfFileName);
    bool IsConfigured();
    string GetFromEmail();
}
