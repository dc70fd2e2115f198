/*
 * Describes one planned change to a student's offerings on one day and carries that change's
 * progress state for display. The old and new offering lists and the change type feed read-only
 * text properties that are rebuilt on every read. The progress flags, status text and status
 * colour raise PropertyChanged on every set, so bound views refresh as a batch run moves the item
 * from waiting through processing to success or error.
 */
using GTP.Entities;
using GTP.Types;
using GTP.Services;
using GTP.Utils;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GTP.Models
{
    /// <summary>
    /// Represents a change that will be made to a student's assignment for a specific day
    /// </summary>
    public class BatchOfferingsChange : INotifyPropertyChanged
    {
        public Student Student { get; set; }
        public Day Day { get; set; }
        public List<Offering> OldOfferings { get; set; } = [];
        public List<Offering> NewOfferings { get; set; } = [];
        public ChangeType Type { get; set; }
        
        // Properties for progress visualization
        private bool _isWaiting = true;
        /// <summary>
        /// Initial state: only IsWaiting is true, with a ready status text and a hex colour string
        /// for the status.
        /// </summary>
        private bool _isProcessing = false;
        private bool _isSuccess = false;
        private bool _isError = false;
        private string _statusText = "Bereit zur Zuweisung";
        private string _statusColor = "#757575";

        /// <summary>
        /// A null Student or class makes the null-conditional parts empty, giving ", ()"; otherwise
        /// the result looks like "Meier, Anna (3a)".
        /// </summary>
        public string StudentDisplayName => $"{Student?.LastName}, {Student?.FirstName} ({Student?.SchoolClass?.Name})";
        public string DayDisplayName => Day.GetDescription();

        /// <summary>
        /// Joins acronyms with ", ", e.g. "Mu, Sp"; a null list gives an empty string instead of
        /// throwing.
        /// </summary>
        public string OldOfferingsDisplay => string.Join(", ", OldOfferings?.Select(o => o.Acronym) ?? new List<string>());
        public string NewOfferingsDisplay => string.Join(", ", NewOfferings?.Select(o => o.Acronym) ?? new List<string>());
        public string FinalResultDisplay { get; set; } = "";

        /// <summary>
        /// Add shows only the new list, Remove only the old one, and Replace shows both joined by
        /// an arrow; any other ChangeType value reads "Keine Änderung".
        /// </summary>
        public string ChangeDescription => Type switch
        {
            ChangeType.Add => $"Hinzufügen: {NewOfferingsDisplay}",
            ChangeType.Replace => $"Ersetzen: {OldOfferingsDisplay} → {NewOfferingsDisplay}",
            ChangeType.Remove => $"Entfernen: {OldOfferingsDisplay}",
            _ => "Keine Änderung"
        };
        
        // Progress visualization properties
        public bool IsWaiting
        {
            get => _isWaiting;
            // These setters do not compare with the old value, so setting the same value again
            // still raises PropertyChanged.
            set { _isWaiting = value; OnPropertyChanged(nameof(IsWaiting)); }
        }
        
        public bool IsProcessing
        {
            get => _isProcessing;
            set { _isProcessing = value; OnPropertyChanged(nameof(IsProcessing)); }
        }
        
        public bool IsSuccess
        {
            get => _isSuccess;
            set { _isSuccess = value; OnPropertyChanged(nameof(IsSuccess)); }
        }
        
        public bool IsError
        {
            get => _isError;
            set { _isError = value; OnPropertyChanged(nameof(IsError)); }
        }
        
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }
        
        public string StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged(nameof(StatusColor)); }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
