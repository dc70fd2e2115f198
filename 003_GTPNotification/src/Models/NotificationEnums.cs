namespace GTP.Notification.Models
{
    /// <summary>
    /// Aktionstypen für Notification-Buttons
    /// </summary>
    public enum NotificationActionType
    {
        /// <summary>
        /// URL im Browser öffnen
        /// </summary>
        OpenUrl,

        /// <summary>
        /// Datei öffnen
        /// </summary>
        OpenFile,

        /// <summary>
        /// Popup schließen
        /// </summary>
        Close,

        /// <summary>
        /// Später erinnern
        /// </summary>
        RemindLater
    }

    /// <summary>
    /// Content-Typen für Notifications
    /// </summary>
    public enum NotificationContentType
    {
        /// <summary>
        /// HTML-Content
        /// </summary>
        Html,

        /// <summary>
        /// JSON-Content
        /// </summary>
        Json
    }
}
