using GTP.Entities;
using GTP.Types;
using System.Collections.Generic;

namespace GTP.Models
{
    /// <summary>
    /// Represents the result of batch manual offering assignment
    /// </summary>
    public class BatchOfferingsAssignmentResult
    {
        /// <summary>
        /// Per-day lists of activities to apply to the selected pupils; an empty list means that
        /// day is left unchanged.
        /// </summary>
        public List<Student> SelectedStudents { get; set; } = [];
        public List<Offering> OfferingsMonday { get; set; } = [];
        public List<Offering> OfferingsTuesday { get; set; } = [];
        public List<Offering> OfferingsWednesday { get; set; } = [];
        public List<Offering> OfferingsThursday { get; set; } = [];
        public List<Offering> OfferingsFriday { get; set; } = [];
        /// <summary>
        /// Defaults to true, so existing activities on affected days are replaced unless this is
        /// switched off.
        /// </summary>
        public bool ReplaceMode { get; set; } = true;
        
        /// <summary>
        /// Get offerings grouped by day
        /// </summary>
        /// <returns>Dictionary mapping days to their assigned offerings</returns>
        public Dictionary<Day, List<Offering>> GetOfferingsByDay()
        {
            // Returns the live lists rather than copies, so changes made through the dictionary
            // affect this object.
            return new Dictionary<Day, List<Offering>>
            {
                [Day.Montag] = OfferingsMonday,
                [Day.Dienstag] = OfferingsTuesday,
                [Day.Mittwoch] = OfferingsWednesday,
                [Day.Donnerstag] = OfferingsThursday,
                [Day.Freitag] = OfferingsFriday
            };
        }
        
        /// <summary>
        /// Get days that have offering assignments
        /// </summary>
        /// <returns>List of days with assigned offerings</returns>
        public List<Day> GetDaysWithOfferings()
        {
            // Days come back in weekday order, Monday first.
            var daysWithOfferings = new List<Day>();
            
            if (OfferingsMonday.Count > 0) daysWithOfferings.Add(Day.Montag);
            if (OfferingsTuesday.Count > 0) daysWithOfferings.Add(Day.Dienstag);
            if (OfferingsWednesday.Count > 0) daysWithOfferings.Add(Day.Mittwoch);
            if (OfferingsThursday.Count > 0) daysWithOfferings.Add(Day.Donnerstag);
            if (OfferingsFriday.Count > 0) daysWithOfferings.Add(Day.Freitag);
            
            return daysWithOfferings;
        }
    }
}
