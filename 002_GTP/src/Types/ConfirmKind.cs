namespace GTP.Services
{
    /// <summary>
    /// The look of a confirmation dialog.
    /// </summary>
    public enum ConfirmKind
    {
        Question,
        Primary,
        Warning,
        Danger
    }
}
