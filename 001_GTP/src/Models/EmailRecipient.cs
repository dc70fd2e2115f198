/*
 * Wraps a student as one row in the parent e-mail sending list. Name, class and address are read
 * through from the student; the status fields are settable. SetInitialStatus sets the starting
 * state from the address check, and the sender then updates the flags, text and colour, each of
 * which raises PropertyChanged on every set. Replacing Student raises no notification, so bound
 * columns keep their old values until they are read again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GTP.Entities;
using GTP.Helpers;

namespace GTP.Models
{
    /// <summary>
    /// Represents a recipient for email sending with status tracking
    /// </summary>
    public class EmailRecipient : INotifyPropertyChanged
    {
        public Student Student { get; set; }
        /// <summary>
        /// Each read-through property returns an empty string when Student or its class is null, so
        /// bindings never receive null.
        /// </summary>
        public string FirstName => Student?.FirstName ?? "";
        public string LastName => Student?.LastName ?? "";
        public string SchoolClassName => Student?.SchoolClass?.Name ?? "";
        public string Email => Student?.Email ?? "";
        
        // Returns true if at least one of possibly multiple addresses is valid.
        public bool HasValidEmail => GTP.Helpers.ParentEmailHelper.HasAnyValid(Email);
        
        private bool _isWaiting;
        public bool IsWaiting 
        { 
            get { return _isWaiting; }
            set { _isWaiting = value; OnPropertyChanged(); }
        }
        
        private bool _isProcessing;
        public bool IsProcessing 
        { 
            get { return _isProcessing; }
            set { _isProcessing = value; OnPropertyChanged(); }
        }
        
        private bool _isSuccess;
        public bool IsSuccess 
        { 
            get { return _isSuccess; }
            set { _isSuccess = value; OnPropertyChanged(); }
        }
        
        private bool _isError;
        public bool IsError 
        { 
            get { return _isError; }
            set { _isError = value; OnPropertyChanged(); }
        }
        
        /// <summary>
        /// Null until SetInitialStatus or the sender assigns a text.
        /// </summary>
        private string _statusText;
        public string StatusText 
        { 
            get { return _statusText; }
            set { _statusText = value; OnPropertyChanged(); }
        }
        
        private string _statusColor;
        public string StatusColor 
        { 
            get { return _statusColor; }
            set { _statusColor = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the initial status based on email validity
        /// </summary>
        public void SetInitialStatus()
        {
            // A blank address reports "Keine E-Mail-Adresse", and any other failing value reports
            // "Ungültige E-Mail-Adresse". In both cases the row is marked as an error and not
            // waiting.
            if (!HasValidEmail)
            {
                IsWaiting = false;
                IsError = true;
                StatusText = string.IsNullOrWhiteSpace(Email) ? "Keine E-Mail-Adresse" : "Ungültige E-Mail-Adresse";
                StatusColor = "#F44336"; // Red
            }
            else
            {
                // This branch sets only IsWaiting, the text and the colour. IsError, IsSuccess and
                // IsProcessing keep whatever values they already had.
                IsWaiting = true;
                StatusText = "Bereit zum Versand";
                StatusColor = "#757575"; // Gray
            }
        }
    }
}
