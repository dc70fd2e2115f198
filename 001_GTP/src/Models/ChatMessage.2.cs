using System;

namespace GTP.Models
{
    /// <summary>
    /// Represents a message in Plani's chat conversation
    /// </summary>
    public class ChatMessage
    {
        /// <summary>
        /// Every message gets a new GUID id and the local creation time unless one is assigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Message { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        /// <summary>
        /// This flag decides the displayed sender: "Sie" for the user, "Plani" otherwise.
        /// </summary>
        public bool IsUser { get; set; }
        public bool IsProcessing { get; set; }
        
        /// <summary>
        /// Display-friendly name for the sender
        /// </summary>
        public string SenderName => IsUser ? "Sie" : "Plani";
        
        /// <summary>
        /// Display-friendly time
        /// </summary>
        public string TimeDisplay => Timestamp.ToString("HH:mm");
    }
}
