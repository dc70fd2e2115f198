/*
 * Wraps a Student, its display name fields and a selectable flag for a selection grid, and
 * notifies listeners when the flag changes.
 */
using System.ComponentModel;
using GTP.Entities;
using System.Runtime.CompilerServices;

namespace GTP.Models
{
    /// <summary>
    /// Represents a student item in the batch selection grid
    /// </summary>
    public class BatchStudentSelectionItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClassName { get; set; }
        public Student Student { get; set; }
        
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Only a real change raises PropertyChanged; setting the same value again is
                // silent.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// CallerMemberName fills in "IsSelected" when this is called from that setter.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
