/*
 * Represents one editable attendance grid row. The six recorded fields raise PropertyChanged
 * through Set, so a bound grid redraws a cell when its value is written. StudentId, the name
 * fields and SchoolClass are plain auto-properties that raise no notification, so changing them
 * later does not update a bound grid.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GTPPersistence.Repositories
{
    /// <summary>
    /// One child in today's attendance list (a row of AttendanceEntries joined with the child).
    /// Status null means nothing is recorded yet; the labels are the texts the grid shows.
    /// </summary>
    public class AttendanceRowItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Only _status starts as null, which means no entry yet; the string fields start empty, so
        /// such a row shows blank cells.
        /// </summary>
        private AttendanceStatus? _status;
        private string _statusLabel = "";
        private string _eventTime = "";
        private string _reason = "";
        private string _recordedBy = "";
        private string _recordedAtLabel = "";

        public int StudentId { get; set; }
        public string StudentName { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string SchoolClass { get; set; } = "";

        public AttendanceStatus? Status { get => _status; set => Set(ref _status, value); }
        public string StatusLabel { get => _statusLabel; set => Set(ref _statusLabel, value); }
        public string EventTime { get => _eventTime; set => Set(ref _eventTime, value); }
        public string Reason { get => _reason; set => Set(ref _reason, value); }
        public string RecordedBy { get => _recordedBy; set => Set(ref _recordedBy, value); }
        public string RecordedAtLabel { get => _recordedAtLabel; set => Set(ref _recordedAtLabel, value); }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property, for example "Reason" when
        /// the Reason setter runs. EqualityComparer&lt;T&gt;.Default makes writing an equal value a
        /// no-op, so null to null raises no event for Status.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            // The field is written before the event is raised, so a handler that reads the
            // property sees the new value.
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
