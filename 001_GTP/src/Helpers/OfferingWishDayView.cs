using GTP.Types;

namespace GTP.Helpers
{
    /// <summary>
    /// One weekday of a parent selection as OfferingWishPlanner.BuildWeek lays it out: the offering
    /// chosen on that day and the second and third wishes given for it (null where none).
    /// </summary>
    public class OfferingWishDayView
    {
        public Day Day { get; set; }
        public string DayName { get; set; } = "";
        public OfferingWishInfo? FirstWish { get; set; }
        public OfferingWishInfo? SecondWish { get; set; }
        public OfferingWishInfo? ThirdWish { get; set; }
    }
}
