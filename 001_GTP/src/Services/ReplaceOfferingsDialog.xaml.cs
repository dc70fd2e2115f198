namespace GTP.Services;

/// <summary>
/// Result from the Replace Offerings Dialog
/// </summary>
public class ReplaceOfferingsDialogResult
{
    /// <summary>
    /// When Success is false, ErrorMessage carries the reason shown to the user.
    /// </summary>
    public bool Success { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>
    /// ReplaceResult holds the outcome of replacing offerings.
    /// </summary>
    public DialogWindows.ReplaceOfferingsResult ReplaceResult { get; set; }
}
