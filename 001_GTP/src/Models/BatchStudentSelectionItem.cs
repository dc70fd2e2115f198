/*
 * Wraps a student for a selectable list: it carries the display names, a class name for filtering
 * and the student entity itself, and it notifies bindings when the selection flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Entities;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GTP.Models
{
    /// <summary>
    /// View model wrapper for batch student selection
    /// </summary>
    public class BatchStudentSelectionItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for IsSelected; set it only through the property so that change
        /// notifications are raised.
        /// </summary>
        private bool _isSelected;

        /// <summary>
        /// First name of the student to display in UI
        /// </summary>
        public string FirstName { get; set; } = null!;

        /// <summary>
        /// Last name of the student to display in UI
        /// </summary>
        public string LastName { get; set; } = null!;

        /// <summary>
        /// Class name for filtering
        /// </summary>
        public string? ClassName { get; set; }

        /// <summary>
        /// Reference to the actual student entity (for access to nested data if needed)
        /// </summary>
        public Student Student { get; set; } = null!;

        /// <summary>
        /// Whether this student is selected in the batch assignment
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The event fires only when the value actually changes, so setting the same value
                // again sends no notification.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Raises PropertyChanged with the given name; when there are no subscribers the call
            // does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
