/*
 * Carries the outcome of a batch assignment: the chosen students, one offering list per weekday,
 * and whether existing offerings are replaced or kept. GetOfferingsByDay and GetDaysWithOfferings
 * give day-keyed views of the same lists to the code that applies the assignment.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Entities;
using GTP.Types;
using System.Collections.Generic;

namespace GTP.Models
{
    /// <summary>
    /// Result container for batch offering assignment
    /// </summary>
    public class BatchOfferingsAssignmentResult
    {
        /// <summary>
        /// Selected students to apply offerings to
        /// </summary>
        public List<Student> SelectedStudents { get; set; } = new();

        /// <summary>
        /// Offerings for Monday
        /// </summary>
        public List<Offering> OfferingsMonday { get; set; } = new();

        /// <summary>
        /// Offerings for Tuesday
        /// </summary>
        public List<Offering> OfferingsTuesday { get; set; } = new();

        /// <summary>
        /// Offerings for Wednesday
        /// </summary>
        public List<Offering> OfferingsWednesday { get; set; } = new();

        /// <summary>
        /// Offerings for Thursday
        /// </summary>
        public List<Offering> OfferingsThursday { get; set; } = new();

        /// <summary>
        /// Offerings for Friday
        /// </summary>
        public List<Offering> OfferingsFriday { get; set; } = new();

        /// <summary>
        /// If true, replaces all existing offerings for all days with the selected offerings.
        /// If false, only updates days with at least one selected offering, preserving other days.
        /// </summary>
        public bool ReplaceMode { get; set; } = true;

        /// <summary>
        /// Returns offerings grouped by day
        /// </summary>
        public Dictionary<Day, List<Offering>> GetOfferingsByDay()
        {
            // The dictionary holds the same list instances as the properties, not copies, so
            // changes made through either one show in both; every weekday is present, even when
            // its list is empty.
            return new Dictionary<Day, List<Offering>>
            {
                { Day.MONDAY, OfferingsMonday },
                { Day.TUESDAY, OfferingsTuesday },
                { Day.WEDNESDAY, OfferingsWednesday },
                { Day.THURSDAY, OfferingsThursday },
                { Day.FRIDAY, OfferingsFriday }
            };
        }

        /// <summary>
        /// Returns days that have at least one offering selected
        /// </summary>
        public List<Day> GetDaysWithOfferings()
        {
            // Days come out in Monday-to-Friday order, and an empty result means no offering was
            // chosen for any day.
            var days = new List<Day>();
            // Each day is checked on its own, so entries in the Monday and Thursday lists give
            // Monday and Thursday in that order.
            if (OfferingsMonday.Count > 0) days.Add(Day.MONDAY);
            if (OfferingsTuesday.Count > 0) days.Add(Day.TUESDAY);
            if (OfferingsWednesday.Count > 0) days.Add(Day.WEDNESDAY);
            if (OfferingsThursday.Count > 0) days.Add(Day.THURSDAY);
            if (OfferingsFriday.Count > 0) days.Add(Day.FRIDAY);
            return days;
        }
    }
}
