using GTP.Types;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace GTP.Entities
{
    /// <summary>
    /// A child (table Students). The per-day offering lists and their texts are read from
    /// Participations each time, so they always show the current bookings; code that changes
    /// Participations directly raises the day's properties itself, AddParticipation does it here.
    /// The OldParticipations* lists and ShowUndoX* flags hold the per-day undo state of the grid;
    /// they are not stored.
    /// </summary>
    public class Student : BaseEntity
    {
        private string _firstName;
        private string _lastName;
        private int? _schoolClassId;
        private SchoolClass _schoolClass;
        private string _addInfo;
        private bool _needsSpecialEducation;
        private bool _isBusChild;
        private string _busInfo;
        private string _email;
        private string _onlineRegistrationCode;
        private DateTime? _onlineRegistrationUploadedAt;
        private bool _showUndoXMonday;
        private bool _showUndoXTuesday;
        private bool _showUndoXWednesday;
        private bool _showUndoXThursday;
        private bool _showUndoXFriday;

        public string FirstName { get => _firstName; set => Set(ref _firstName, value); }
        public string LastName { get => _lastName; set => Set(ref _lastName, value); }
        public int? SchoolClassId { get => _schoolClassId; set => Set(ref _schoolClassId, value); }
        public SchoolClass SchoolClass { get => _schoolClass; set => Set(ref _schoolClass, value); }
        public string AddInfo { get => _addInfo; set => Set(ref _addInfo, value); }
        public bool NeedsSpecialEducation { get => _needsSpecialEducation; set => Set(ref _needsSpecialEducation, value); }
        public bool IsBusChild { get => _isBusChild; set => Set(ref _isBusChild, value); }
        public string BusInfo { get => _busInfo; set => Set(ref _busInfo, value); }
        public string Email { get => _email; set => Set(ref _email, value); }

        /// <summary>
        /// The child's code for the parent portal, and when it was last uploaded there (null while
        /// it is not online).
        /// </summary>
        public string OnlineRegistrationCode
        {
            get => _onlineRegistrationCode;
            set
            {
                if (Set(ref _onlineRegistrationCode, value))
                {
                    RaisePropertyChanged(nameof(IsOnlineRegistrationActive));
                }
            }
        }

        public DateTime? OnlineRegistrationUploadedAt
        {
            get => _onlineRegistrationUploadedAt;
            set
            {
                if (Set(ref _onlineRegistrationUploadedAt, value))
                {
                    RaisePropertyChanged(nameof(IsOnlineRegistrationActive));
                }
            }
        }

        /// <summary>
        /// The portal knows the child's code: it has one and it was uploaded.
        /// </summary>
        [NotMapped]
        public bool IsOnlineRegistrationActive => !string.IsNullOrWhiteSpace(OnlineRegistrationCode) && OnlineRegistrationUploadedAt.HasValue;


        public List<Participation> Participations { get; set; } = new List<Participation>();

        /// <summary>
        /// Persons allowed to pick the child up (PickupAuthorizationEditDialog edits them).
        /// </summary>
        public List<PickupAuthorization> PickupAuthorizations { get; set; } = new List<PickupAuthorization>();

        /// <summary>
        /// Adds the booking and raises the properties of its weekday, so the grid shows it.
        /// </summary>
        public void AddParticipation(Participation participation)
        {
            Participations.Add(participation);
            if (participation.Offering != null)
            {
                RaiseDayChanged(participation.Offering.Day);
            }
        }

        #region Per-day offerings

        [NotMapped] public List<Offering> OfferingsMonday => OfferingsOn(Day.MONDAY);
        [NotMapped] public List<Offering> OfferingsTuesday => OfferingsOn(Day.TUESDAY);
        [NotMapped] public List<Offering> OfferingsWednesday => OfferingsOn(Day.WEDNESDAY);
        [NotMapped] public List<Offering> OfferingsThursday => OfferingsOn(Day.THURSDAY);
        [NotMapped] public List<Offering> OfferingsFriday => OfferingsOn(Day.FRIDAY);

        /// <summary>
        /// The day's acronyms joined with "/" (as the grid's copy preview shows a cell), e.g. "B/M/LZ".
        /// </summary>
        [NotMapped] public string OfferingsMondayString => ToDayString(OfferingsMonday);
        [NotMapped] public string OfferingsTuesdayString => ToDayString(OfferingsTuesday);
        [NotMapped] public string OfferingsWednesdayString => ToDayString(OfferingsWednesday);
        [NotMapped] public string OfferingsThursdayString => ToDayString(OfferingsThursday);
        [NotMapped] public string OfferingsFridayString => ToDayString(OfferingsFriday);

        // The grid prints read the student grid's day columns by their UniqueName.
        [NotMapped] public string Monday => OfferingsMondayString;
        [NotMapped] public string Tuesday => OfferingsTuesdayString;
        [NotMapped] public string Wednesday => OfferingsWednesdayString;
        [NotMapped] public string Thursday => OfferingsThursdayString;
        [NotMapped] public string Friday => OfferingsFridayString;

        /// <summary>
        /// Full-time days per week: the distinct weekdays with at least one FullDay offering, as
        /// the reports count them.
        /// </summary>
        [NotMapped]
        public int SumFullTimeWeek => (Participations ?? new List<Participation>())
            .Where(p => p.Offering != null && p.Offering.FullDay)
            .Select(p => p.Offering.Day)
            .Distinct()
            .Count();

        /// <summary>
        /// Offerings booked on the day, ordered by type and acronym; bookings without a loaded
        /// offering are skipped.
        /// </summary>
        private List<Offering> OfferingsOn(Day day) => (Participations ?? new List<Participation>())
            .Where(p => p.Offering != null && p.Offering.Day == day)
            .Select(p => p.Offering)
            .OrderBy(o => o.OfferingType)
            .ThenBy(o => o.Acronym)
            .ToList();

        private static string ToDayString(List<Offering> offerings) => string.Join("/", offerings.Select(o => o.Acronym));

        private void RaiseDayChanged(Day day)
        {
            var (offerings, text) = day switch
            {
                Day.MONDAY => (nameof(OfferingsMonday), nameof(OfferingsMondayString)),
                Day.TUESDAY => (nameof(OfferingsTuesday), nameof(OfferingsTuesdayString)),
                Day.WEDNESDAY => (nameof(OfferingsWednesday), nameof(OfferingsWednesdayString)),
                Day.THURSDAY => (nameof(OfferingsThursday), nameof(OfferingsThursdayString)),
                _ => (nameof(OfferingsFriday), nameof(OfferingsFridayString))
            };
            RaisePropertyChanged(offerings);
            RaisePropertyChanged(text);
            RaisePropertyChanged(nameof(SumFullTimeWeek));
        }

        #endregion

        #region Undo state of the grid

        [NotMapped] public List<Participation>? OldParticipationsMonday { get; set; }
        [NotMapped] public List<Participation>? OldParticipationsTuesday { get; set; }
        [NotMapped] public List<Participation>? OldParticipationsWednesday { get; set; }
        [NotMapped] public List<Participation>? OldParticipationsThursday { get; set; }
        [NotMapped] public List<Participation>? OldParticipationsFriday { get; set; }

        [NotMapped] public bool ShowUndoXMonday { get => _showUndoXMonday; set => Set(ref _showUndoXMonday, value); }
        [NotMapped] public bool ShowUndoXTuesday { get => _showUndoXTuesday; set => Set(ref _showUndoXTuesday, value); }
        [NotMapped] public bool ShowUndoXWednesday { get => _showUndoXWednesday; set => Set(ref _showUndoXWednesday, value); }
        [NotMapped] public bool ShowUndoXThursday { get => _showUndoXThursday; set => Set(ref _showUndoXThursday, value); }
        [NotMapped] public bool ShowUndoXFriday { get => _showUndoXFriday; set => Set(ref _showUndoXFriday, value); }

        #endregion
    }
}
