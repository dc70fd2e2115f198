using System.ComponentModel;
using System.Runtime.CompilerServices;
using GTP.Entities;

namespace GTP.Models
{
    /// <summary>
    /// Model für einen E-Mail-Empfänger mit Status-Informationen
    /// </summary>
    public class EmailRecipient : INotifyPropertyChanged
    {
        private bool _isWaiting;
        private bool _isProcessing;
        private bool _isSuccess;
        private bool _isError;
        private string _statusText;
        private string _statusColor;

        /// <summary>
        /// Der Schüler
        /// </summary>
        public Student Student { get; set; }

        /// <summary>
        /// Vor- und Nachname des Schülers
        /// </summary>
        public string FirstName => Student?.FirstName ?? "";
        public string LastName => Student?.LastName ?? "";

        /// <summary>
        /// Name der Schulklasse
        /// </summary>
        public string SchoolClassName => Student?.SchoolClass?.Name ?? "";

        /// <summary>
        /// E-Mail-Adresse des Schülers
        /// </summary>
        public string Email => Student?.Email ?? "";

        /// <summary>
        /// Gibt an, ob die E-Mail-Adresse vorhanden und gültig ist
        /// </summary>
        public bool HasValidEmail =>
            !string.IsNullOrWhiteSpace(Email) && Email.Contains("@");

        /// <summary>
        /// Gibt an, ob der Schüler auf den Versand wartet
        /// </summary>
        public bool IsWaiting
        {
            get => _isWaiting;
            set { _isWaiting = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Gibt an, ob gerade eine E-Mail an den Schüler gesendet wird
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set { _isProcessing = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Gibt an, ob die E-Mail erfolgreich gesendet wurde
        /// </summary>
        public bool IsSuccess
        {
            get => _isSuccess;
            set { _isSuccess = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Gibt an, ob ein Fehler beim Versand aufgetreten ist
        /// </summary>
        public bool IsError
        {
            get => _isError;
            set { _isError = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Status-Text (z.B. Fehlermeldung)
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Farbe für den Status-Text
        /// </summary>
        public string StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Setzt den initialen Status basierend auf der E-Mail-Adresse
        /// </summary>
        public void SetInitialStatus()
        {
            if (!HasValidEmail)
            {
                IsWaiting = false;
                IsError = true;
                StatusText = string.IsNullOrWhiteSpace(Email) ? "Keine E-Mail-Adresse" : "Ungültige E-Mail-Adresse";
                StatusColor = "#F44336"; // Rot
            }
            else
            {
                IsWaiting = true;
                StatusText = "Bereit zum Versand";
                StatusColor = "#757575"; // Grau
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
