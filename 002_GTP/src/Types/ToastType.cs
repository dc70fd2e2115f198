namespace GTP.Services
{
    /// <summary>
    /// Kind of a toast notification.
    /// </summary>
    public enum ToastType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
