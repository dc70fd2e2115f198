/*
 * One chat bubble between the user and the AI helper, labelled "Plani" or "Sie". Message,
 * IsProcessing and ProcessingText notify through SetField, so a shown bubble updates in place when
 * they change. IsUser, Timestamp and IsMarkdown raise no notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GTP.Models
{
    public class ChatMessage : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Each instance gets a fresh GUID string, so two messages with identical text still have
        /// different Ids.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        private string _message;
        public string Message
        {
            get => _message;
            set => SetField(ref _message, value);
        }

        public bool IsUser { get; set; } // true = User, false = AI
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public bool IsMarkdown { get; set; } = true;

        // Processing indicator properties
        private bool _isProcessing;
        public bool IsProcessing 
        { 
            get => _isProcessing; 
            set => SetField(ref _isProcessing, value); 
        }

        private string _processingText = "Plani denkt nach";
        public string ProcessingText 
        { 
            get => _processingText; 
            set => SetField(ref _processingText, value); 
        }

        /// <summary>
        /// 24-hour clock of the creation time, e.g. 14:05.
        /// </summary>
        public string TimeDisplay => Timestamp.ToString("HH:mm");
        public string SenderName => IsUser ? "Sie" : "Plani";

        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Skips the event when the value is unchanged, so assigning the same text again raises
            // nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
