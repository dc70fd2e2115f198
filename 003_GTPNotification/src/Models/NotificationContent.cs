using System.Collections.Generic;

namespace GTP.Notification.Models
{
    /// <summary>
    /// Content der Notification
    /// </summary>
    public class NotificationContent
    {
        /// <summary>
        /// Kampagnen-ID
        /// </summary>
        public string CampaignId { get; set; }

        /// <summary>
        /// Titel der Notification
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Untertitel
        /// </summary>
        public string Subtitle { get; set; }

        /// <summary>
        /// Badge-Text
        /// </summary>
        public string Badge { get; set; }

        /// <summary>
        /// Icon/Emoji
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Haupttext
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Alternative Property für Haupttext (JSON-Kompatibilität)
        /// </summary>
        public string MainMessage
        {
            // MainMessage has no storage of its own and reads and writes Message, so JSON that
            // sends either name fills the same text; if both are present, whichever the
            // deserializer sets last wins.
            get => Message;
            // Setting MainMessage to null also clears Message, because both names share one field.
            set => Message = value;
        }

        /// <summary>
        /// Zusätzlicher Text unten
        /// </summary>
        public string BottomMessage { get; set; }

        /// <summary>
        /// HTML-Content (falls verwendet)
        /// </summary>
        public string HtmlContent { get; set; }

        /// <summary>
        /// Hintergrundbild-URL
        /// </summary>
        public string BackgroundImageUrl { get; set; }

        /// <summary>
        /// Icon-URL
        /// </summary>
        public string IconUrl { get; set; }

        /// <summary>
        /// Target-Zielgruppe
        /// </summary>
        public string TargetAudience { get; set; }

        /// <summary>
        /// Statistiken
        /// </summary>
        public List<NotificationStat> Stats { get; set; } = new();

        /// <summary>
        /// Features
        /// </summary>
        public List<NotificationFeature> Features { get; set; } = new();

        /// <summary>
        /// Highlight-Box
        /// </summary>
        public NotificationHighlight Highlight { get; set; }

        /// <summary>
        /// Footer-Text
        /// </summary>
        public string Footer { get; set; }

        /// <summary>
        /// Aktionen/Buttons
        /// </summary>
        public List<NotificationAction> Actions { get; set; } = new();

        /// <summary>
        /// Priorität
        /// </summary>
        public int Priority { get; set; } = 3;

        /// <summary>
        /// Unterdrückungstage nach Anzeige
        /// </summary>
        public int SuppressionDays { get; set; } = 7;

        /// <summary>
        /// Kategorie/Typ der Notification
        /// </summary>
        public string Category { get; set; } = "Marketing";

        /// <summary>
        /// Zusätzliche Metadaten
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new();
    }

    /// <summary>
    /// Notification-Highlight-Box
    /// </summary>
    public class NotificationHighlight
    {
        /// <summary>
        /// Highlight defaults to null, unlike the lists, so readers must check
        /// NotificationContent.Highlight before touching these members.
        /// </summary>
        public string Icon { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Statistik-Item
    /// </summary>
    public class NotificationStat
    {
        /// <summary>
        /// Number is kept as a string so the server can send preformatted values with units or
        /// separators; nothing here parses it.
        /// </summary>
        public string Number { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// Feature-Item
    /// </summary>
    public class NotificationFeature
    {
        /// <summary>
        /// Feature items carry display text only; an empty Features list, the default, means no
        /// features are rendered rather than null.
        /// </summary>
        public string Icon { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Aktions-Button
    /// </summary>
    public class NotificationAction
    {
        /// <summary>
        /// Button-Text
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Ziel-URL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Aktionstyp
        /// </summary>
        public NotificationActionType ActionType { get; set; }

        /// <summary>
        /// Ist das der primäre Button?
        /// </summary>
        public bool IsPrimary { get; set; }

        /// <summary>
        /// Schließt die Notification nach Klick?
        /// </summary>
        public bool ClosesNotification { get; set; } = true;
    }
}
