using System;
using System.IO;

namespace GTP.Notification.Models
{
    /// <summary>
    /// Repräsentiert eine Notification-Kampagne
    /// </summary>
    public class NotificationCampaign
    {
        /// <summary>
        /// Eindeutige Kampagnen-ID
        /// </summary>
        public string CampaignId { get; set; }

        /// <summary>
        /// Titel der Kampagne
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Beschreibung der Kampagne
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Inhaltstyp (HTML oder JSON)
        /// </summary>
        public NotificationContentType ContentType { get; set; }

        /// <summary>
        /// Quell-URL der Kampagne
        /// </summary>
        public string SourceUrl { get; set; }

        /// <summary>
        /// Lokaler Dateipfad (Cache)
        /// </summary>
        public string LocalFilePath { get; set; }

        /// <summary>
        /// Zeitstempel der letzten Änderung
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Zeitstempel des letzten Downloads
        /// </summary>
        public DateTime LastDownloaded { get; set; }

        /// <summary>
        /// Zeitstempel der letzten Anzeige
        /// </summary>
        public DateTime? LastShown { get; set; }

        /// <summary>
        /// Anzahl Tage Unterdrückung nach Anzeige
        /// </summary>
        public int SuppressionDays { get; set; } = 7;

        /// <summary>
        /// Ist der lokale Cache aktuell?
        /// </summary>
        public bool IsLocalFileUpToDate =>
            !string.IsNullOrEmpty(LocalFilePath) &&
            File.Exists(LocalFilePath) &&
            File.GetLastWriteTime(LocalFilePath) >= LastModified;

        /// <summary>
        /// Soll die Notification angezeigt werden?
        /// </summary>
        public bool ShouldShow =>
            !LastShown.HasValue ||
            (DateTime.Now - LastShown.Value).TotalDays >= SuppressionDays;
    }
}
