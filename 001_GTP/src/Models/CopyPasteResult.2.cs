namespace GTP.Models
{
    /// <summary>
    /// Represents the result of a copy/paste operation with multi-selection.
    /// </summary>
    public class CopyPasteResult
    {
        /// <summary>
        /// Whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if operation failed
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Represents a single undo action in the undo stack.
    /// </summary>
    public class UndoAction
    {
        /// <summary>
        /// The student whose timetable was changed
        /// </summary>
        public Entities.Student Student { get; set; } = null!;

        /// <summary>
        /// The day that was changed
        /// </summary>
        public Types.Day Day { get; set; }

        /// <summary>
        /// Timestamp of when the undo action was created
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Description of the undo action for display purposes
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Initializes a new instance of the UndoAction class.
        /// </summary>
        public UndoAction()
        {
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// Initializes a new instance of the UndoAction class with student and day.
        /// </summary>
        /// <param name="student">The student whose timetable was changed</param>
        /// <param name="day">The day that was changed</param>
        /// <param name="description">Optional description of the undo action</param>
        public UndoAction(Entities.Student student, Types.Day day, string? description = null) : this()
        {
            Student = student;
            Day = day;
            Description = description;
        }

        /// <summary>
        /// Returns a string representation of the undo action.
        /// </summary>
        /// <returns>String representation of the undo action</returns>
        public override string ToString()
        {
            return $"UndoAction: {Student?.FirstName} {Student?.LastName} - {Day} ({Timestamp:HH:mm:ss})";
        }
    }
}
