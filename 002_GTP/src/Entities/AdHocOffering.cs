/*
 * Holds one day offering as a change-notifying entity. Every stored property goes through
 * BaseEntity.Set, so bindings update only on real changes. The [NotMapped] members TimeRange,
 * OnlinePublishStatus and IsOnlinePublished are computed from the stored values on each read.
 * OnlinePublishedAt also raises IsOnlinePublished, because that flag has no setter of its own to
 * notify bindings.
 */
using GTP.Types;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace GTP.Entities
{
    /// <summary>
    /// A day offering (Tagesangebot) that children choose online on the day itself (table
    /// AdHocOfferings).
    /// </summary>
    public class AdHocOffering : BaseEntity
    {
        private string _acronym;
        private string _name;
        private string _emoji;
        private Day _day;
        private OfferingType _offeringType;
        private string _startTime;
        private string _endTime;
        private string _room;
        private string _additionalInformation;
        /// <summary>
        /// Null leaves the participant limit open; the entity itself does not compare this value
        /// with any bookings.
        /// </summary>
        private int? _maxParticipants;
        private bool _isPublic;
        private DateTime? _onlinePublishedAt;
        private int? _teacherId;
        private Teacher _teacher;

        public string Acronym { get => _acronym; set => Set(ref _acronym, value); }
        public string Name { get => _name; set => Set(ref _name, value); }
        public string Emoji { get => _emoji; set => Set(ref _emoji, value); }
        public Day Day { get => _day; set => Set(ref _day, value); }
        public OfferingType OfferingType { get => _offeringType; set => Set(ref _offeringType, value); }
        public string StartTime { get => _startTime; set => Set(ref _startTime, value); }
        public string EndTime { get => _endTime; set => Set(ref _endTime, value); }
        public string Room { get => _room; set => Set(ref _room, value); }
        public string AdditionalInformation { get => _additionalInformation; set => Set(ref _additionalInformation, value); }
        public int? MaxParticipants { get => _maxParticipants; set => Set(ref _maxParticipants, value); }
        public bool IsPublic { get => _isPublic; set => Set(ref _isPublic, value); }

        /// <summary>
        /// When the offering was last published to the parent portal; null while it is not online.
        /// </summary>
        public DateTime? OnlinePublishedAt
        {
            get => _onlinePublishedAt;
            // Set returns false when the new value equals the old one, so the dependent
            // IsOnlinePublished notification is skipped too. Without this extra raise, a binding
            // to IsOnlinePublished would keep its old value after the date is set or cleared.
            set
            {
                if (Set(ref _onlinePublishedAt, value))
                {
                    RaisePropertyChanged(nameof(IsOnlinePublished));
                }
            }
        }

        [NotMapped]
        public bool IsOnlinePublished => OnlinePublishedAt.HasValue;

        public int? TeacherId { get => _teacherId; set => Set(ref _teacherId, value); }
        public Teacher Teacher { get => _teacher; set => Set(ref _teacher, value); }

        /// <summary>
        /// Starts as an empty list, so a newly created offering can take classes at once without a
        /// null check.
        /// </summary>
        public List<AdHocOfferingSchoolClass> AdHocOfferingSchoolClasses { get; set; } = new List<AdHocOfferingSchoolClass>();

        /// <summary>
        /// "14:00 - 15:00", only the start "14:00", "bis 15:00", or empty without times.
        /// </summary>
        [NotMapped]
        public string TimeRange => TimeRangeText(StartTime, EndTime);

        /// <summary>
        /// Whether the offering is online as it stands.
        /// </summary>
        [NotMapped]
        public string OnlinePublishStatus => !IsPublic ? "nicht öffentlich" : IsOnlinePublished ? "veröffentlicht" : "nicht veröffentlicht";

        /// <summary>
        /// Whitespace-only values count as missing, and the values kept are trimmed. For example,
        /// start " 14:00 " with end null gives "14:00", and start null with end "15:00 " gives "bis
        /// 15:00".
        /// </summary>
        internal static string TimeRangeText(string start, string end)
        {
            bool hasStart = !string.IsNullOrWhiteSpace(start);
            bool hasEnd = !string.IsNullOrWhiteSpace(end);
            if (hasStart && hasEnd) return $"{start.Trim()} - {end.Trim()}";
            if (hasStart) return start.Trim();
            if (hasEnd) return $"bis {end.Trim()}";
            return string.Empty;
        }
    }
}
