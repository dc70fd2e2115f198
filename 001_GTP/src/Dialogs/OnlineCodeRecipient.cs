using GTP.Entities;
using GTP.Models;

namespace GTP.Dialogs
{
    /// <summary>
    /// Empfänger-Modell für den Online-Code E-Mail-Versand.
    /// Enthält den Schüler, die zu versendenden Daten und den Status des Versands.
    /// </summary>
    public class OnlineCodeRecipient : EmailRecipient
    {
        private string? _onlineCode;

        /// <summary>
        /// Der generierte Online-Anmeldecode für den Schüler.
        /// Wird in der E-Mail versendet.
        /// </summary>
        public string? OnlineCode
        {
            get => _onlineCode;
            set
            {
                _onlineCode = value;
                // Raises the change notification, so the Online-Code column updates when the code
                // is filled in during sending.
                OnPropertyChanged();
            }
        }
    }
}
