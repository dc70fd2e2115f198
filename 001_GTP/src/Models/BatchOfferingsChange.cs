/*
 * Describes one pending or applied change to a student's offerings on a single day, and tracks how
 * that change is being processed, for display in a bound list. Student, Day, Type and the two
 * offering lists are plain data, and the display strings are computed from them each time they are
 * read. The status flags, text and colour raise PropertyChanged on every set, even when the value
 * is unchanged, so the code applying the change can move the row from one visual state to the
 * next.
 */
using GTP.Types;
using GTP.Extensions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using GTP.Utils;

namespace GTP.Models
{
    /// <summary>
    /// Repräsentiert eine Änderung an Zuweisungen für einen Schüler
    /// </summary>
    public class BatchOfferingsChange : INotifyPropertyChanged
    {
        public GTP.Entities.Student Student { get; set; }
        public Day Day { get; set; }
        public ChangeType Type { get; set; }
        /// <summary>
        /// Both lists start empty rather than null. The display properties below still guard
        /// against a null list being assigned later.
        /// </summary>
        public List<GTP.Entities.Offering> OldOfferings { get; set; } = new List<GTP.Entities.Offering>();
        public List<GTP.Entities.Offering> NewOfferings { get; set; } = new List<GTP.Entities.Offering>();
        
        // Display Properties
        public string StudentDisplayName => $"{Student?.LastName}, {Student?.FirstName} ({Student?.SchoolClass?.Name})";
        public string DayDisplayName => Day.GetDescription();
        
        /// <summary>
        /// Joins the acronyms with a comma and a space, so two offerings with acronyms A and B give
        /// "A, B". An empty or null list gives an empty string.
        /// </summary>
        public string OldOfferingsDisplay => string.Join(", ", OldOfferings?.Select(o => o.Acronym) ?? new List<string>());
        public string NewOfferingsDisplay => string.Join(", ", NewOfferings?.Select(o => o.Acronym) ?? new List<string>());
        
        public string FinalResultDisplay { get; set; }
        
        /// <summary>
        /// For Replace with old [A] and new [B, C] this yields "Ersetzen: A → B, C". Add shows only
        /// the new list and Remove only the old one. None or any other value gives "Keine
        /// Änderung". Type is not notified, so a bound view shows a new Type only after it reads
        /// the property again.
        /// </summary>
        public string ChangeDescription
        {
            get
            {
                switch (Type)
                {
                    case ChangeType.Add:
                        return $"Hinzufügen: {NewOfferingsDisplay}";
                    case ChangeType.Replace:
                        return $"Ersetzen: {OldOfferingsDisplay} → {NewOfferingsDisplay}";
                    case ChangeType.Remove:
                        return $"Entfernen: {OldOfferingsDisplay}";
                    case ChangeType.None:
                        return $"Keine Änderung";
                    default:
                        return "Keine Änderung";
                }
            }
        }
        
        // Status Properties
        private bool _isWaiting = true;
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
        
        private string _statusText = "Bereit zur Zuweisung";
        public string StatusText 
        { 
            get { return _statusText; }
            set { _statusText = value; OnPropertyChanged(); }
        }
        
        private string _statusColor = "#757575";
        public string StatusColor 
        { 
            get { return _statusColor; }
            set { _statusColor = value; OnPropertyChanged(); }
        }

        #region INotifyPropertyChanged Implementation

        /// <summary>
        /// Event, das ausgelöst wird, wenn sich eine Eigenschaft ändert
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Löst das PropertyChanged-Event für die angegebene Eigenschaft aus
        /// </summary>
        /// <param name="propertyName">Der Name der Eigenschaft</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
