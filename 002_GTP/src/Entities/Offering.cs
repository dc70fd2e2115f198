using GTP.Types;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace GTP.Entities
{
    /// <summary>
    /// A weekly offering on one weekday (table Offerings). FullDay marks an offering that makes
    /// the day a full-time (Ganztag) day for the children booked on it.
    /// </summary>
    public class Offering : BaseEntity
    {
        private string _acronym;
        private string _name;
        private Day _day;
        private OfferingType _offeringType;
        private string _startTime;
        private string _endTime;
        private bool _fullDay;
        private string _room;
        private string _additionalInformation;
        private int? _maxParticipants;
        private bool _isPublic;
        private DateTime? _onlinePublishedAt;
        private int? _teacherId;
        private Teacher? _teacher;

        public string Acronym { get => _acronym; set => Set(ref _acronym, value); }
        public string Name { get => _name; set => Set(ref _name, value); }
        public Day Day { get => _day; set => Set(ref _day, value); }
        public OfferingType OfferingType { get => _offeringType; set => Set(ref _offeringType, value); }
        public string StartTime { get => _startTime; set => Set(ref _startTime, value); }
        public string EndTime { get => _endTime; set => Set(ref _endTime, value); }
        public bool FullDay { get => _fullDay; set => Set(ref _fullDay, value); }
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
        public Teacher? Teacher { get => _teacher; set => Set(ref _teacher, value); }

        /// <summary>
        /// The classes the offering is open for; none means open for every class.
        /// </summary>
        public List<OfferingSchoolClass> OfferingSchoolClasses { get; set; } = new List<OfferingSchoolClass>();

        public override string ToString() => Acronym;
    }
}
