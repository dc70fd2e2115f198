using GTP.Entities;
using GTP.Types;

namespace GTP.Models
{
    /// <summary>
    /// Represents an undoable action for drag&drop operations.
    /// </summary>
    public class UndoAction
    {
        public Student Student { get; set; }
        public Day Day { get; set; }
        public DateTime Timestamp { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Initialize a new instance of UndoAction.
        /// </summary>
        public UndoAction()
        {
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// Initialize a new instance of UndoAction with the specified parameters.
        /// </summary>
        public UndoAction(Student student, Day day, string description = null) : this()
        {
            Student = student;
            Day = day;
            Description = description;
        }

        public override string ToString()
        {
            return $"UndoAction: {Student?.FirstName} {Student?.LastName} - {Day} ({Timestamp:HH:mm:ss})";
        }
    }
}
