/*
 * Holds display-only data for the afternoon-activity wish planner: weekday choices, activity
 * cards, rows for first and alternative wishes, and move targets. A first-wish row carries its
 * second and third wish as WishTarget objects, and each target builds a WishMoveRequest from its
 * own fields when Request is read. These are plain classes without change notification.
 */
using System;
using System.Windows.Media;
using GTP.Helpers;

namespace GTP.ViewModels
{
    public sealed class DayChoice
    {
        /// <summary>
        /// Name is computed once here via OfferingWishPlanner.DayName and never changes afterwards.
        /// </summary>
        public DayChoice(GTP.Types.Day day) { Day = day; Name = OfferingWishPlanner.DayName(day); }
        public GTP.Types.Day Day { get; }
        public string Name { get; }
    }

    // ----- anzeigbare Zeilen/Karten -----

    public class PlannerOfferingCard
    {
        public OfferingWishInfo Offering { get; set; }
        public int LocalCount { get; set; }
        public int OnlineFirstCount { get; set; }
        public string OccupancyText { get; set; }
        public string CapacityShort { get; set; }
        public Brush OccupancyBrush { get; set; }
        /// <summary>
        /// When Offering is null, Title and Acronym give empty text and Name gives a dash, so a
        /// card without an offering still binds; whitespace-only names also show the dash.
        /// </summary>
        public string Title => Offering?.Display ?? "";
        public string Acronym => Offering?.Acronym ?? "";
        public string Name => string.IsNullOrWhiteSpace(Offering?.Name) ? "—" : Offering.Name;
    }

    public class PlannerFirstWishRow
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        public string ClassName { get; set; }
        public DateTime SelectedAt { get; set; }
        public bool HasLocalOffering { get; set; }
        public WishTarget Second { get; set; }
        public WishTarget Third { get; set; }
        /// <summary>
        /// A default DateTime means no selection time; otherwise 3 March 14:05 shows as "03.03.
        /// 14:05".
        /// </summary>
        public string SelectedAtDisplay => SelectedAt == default ? "—" : SelectedAt.ToString("dd.MM. HH:mm");
    }

    public class PlannerAltWishRow
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        public string ClassName { get; set; }
        public int WishRank { get; set; }
        /// <summary>
        /// WishRank 2 gives "2. Wunsch".
        /// </summary>
        public string WishRankText => $"{WishRank}. Wunsch";
        public string CurrentFirstLabel { get; set; }
        public DateTime SelectedAt { get; set; }
        public bool HasLocalOffering { get; set; }
    }

    public class WishTarget
    {
        public int OfferingId { get; set; }
        public int StudentId { get; set; }
        public int WishRank { get; set; }
        public string FromLabel { get; set; }
        public string Label { get; set; }       // Zieltext
        public bool CanApply { get; set; }
        public bool IsFull { get; set; }
        /// <summary>
        /// Each read builds a new request from the current fields, so later changes to this target
        /// do not alter a request already taken.
        /// </summary>
        public WishMoveRequest Request => new WishMoveRequest { StudentId = StudentId, TargetOfferingId = OfferingId, WishRank = WishRank, FromLabel = FromLabel };
    }

    public class WishMoveRequest
    {
        public int StudentId { get; set; }
        public int TargetOfferingId { get; set; }
        public int WishRank { get; set; }
        public string FromLabel { get; set; }
    }
}
