using System.Text;
using GTP.Extensions;
using GTP.Types;

namespace GTP.Helpers
{
    /// <summary>
    /// The part of an offering the wish planning needs.
    /// </summary>
    public class OfferingWishInfo
    {
        public OfferingWishInfo(int id, string acronym, string name, Day day, OfferingType type, int? maxParticipants)
        {
            Id = id;
            Acronym = acronym;
            Name = name;
            Day = day;
            Type = type;
            MaxParticipants = maxParticipants;
        }

        public int Id { get; }
        public string Acronym { get; }
        public string Name { get; }
        public Day Day { get; }
        public OfferingType Type { get; }
        public int? MaxParticipants { get; }

        /// <summary>"Name (Kürzel)"; only one of them when the other is empty.</summary>
        public string Display =>
            string.IsNullOrWhiteSpace(Name) ? Acronym
            : string.IsNullOrWhiteSpace(Acronym) ? Name
            : $"{Name} ({Acronym})";
    }

    /// <summary>
    /// Result of <see cref="OfferingWishPlanner.Classify"/>: the relation to the AG looked at and
    /// the child's first, second and third wish of that AG's weekday.
    /// </summary>
    public record OfferingWishClassification(
        OfferingWishRelation Relation,
        OfferingWishInfo? FirstOffering,
        OfferingWishInfo? SecondOffering,
        OfferingWishInfo? ThirdOffering);

    /// <summary>
    /// Rules of the AG wish planning. A parent selection holds the first wishes (all offering types)
    /// and separate lists of second and third AG wishes; only AGs (OfferingType.AG) count here,
    /// at most one per weekday and rank.
    /// </summary>
    public static class OfferingWishPlanner
    {
        public static IReadOnlyList<Day> WeekDays { get; } = new[] { Day.MONDAY, Day.TUESDAY, Day.WEDNESDAY, Day.THURSDAY, Day.FRIDAY };

        public static string DayName(Day day) => day.GetDescription();

        /// <summary>
        /// True when an AG with a maximum (above 0) has reached or passed it; without a maximum never.
        /// </summary>
        public static bool IsAtOrOverCapacity(int count, int? maxParticipants)
            => maxParticipants is > 0 && count >= maxParticipants.Value;

        /// <summary>"8/12 belegt", or "8 belegt" without a maximum.</summary>
        public static string FormatOccupancy(int count, int? maxParticipants)
            => maxParticipants is > 0 ? $"{count}/{maxParticipants} belegt" : $"{count} belegt";

        /// <summary>
        /// The weekdays on which the selection holds at least one AG wish, Monday to Friday.
        /// </summary>
        public static IReadOnlyList<OfferingWishDayView> BuildWeek(
            List<int>? firstWishIds, List<int>? secondWishIds, List<int>? thirdWishIds,
            IReadOnlyDictionary<int, OfferingWishInfo> offeringsById)
        {
            var week = new List<OfferingWishDayView>();
            foreach (var day in WeekDays)
            {
                var first = AgOnDay(firstWishIds, offeringsById, day);
                var second = AgOnDay(secondWishIds, offeringsById, day);
                var third = AgOnDay(thirdWishIds, offeringsById, day);
                if (first == null && second == null && third == null)
                    continue;

                week.Add(new OfferingWishDayView { Day = day, DayName = DayName(day), FirstWish = first, SecondWish = second, ThirdWish = third });
            }
            return week;
        }

        /// <summary>
        /// How the selection relates to the AG <paramref name="offeringId"/>, together with the
        /// selection's first, second and third AG wish of that AG's weekday. An unknown id gives None.
        /// </summary>
        public static OfferingWishClassification Classify(
            List<int>? firstWishIds, List<int>? secondWishIds, List<int>? thirdWishIds,
            IReadOnlyDictionary<int, OfferingWishInfo> offeringsById, int offeringId)
        {
            if (!offeringsById.TryGetValue(offeringId, out var target))
                return new OfferingWishClassification(OfferingWishRelation.None, null, null, null);

            var relation =
                firstWishIds?.Contains(offeringId) == true ? OfferingWishRelation.FirstWish
                : secondWishIds?.Contains(offeringId) == true ? OfferingWishRelation.SecondWish
                : thirdWishIds?.Contains(offeringId) == true ? OfferingWishRelation.ThirdWish
                : OfferingWishRelation.None;

            return new OfferingWishClassification(
                relation,
                AgOnDay(firstWishIds, offeringsById, target.Day),
                AgOnDay(secondWishIds, offeringsById, target.Day),
                AgOnDay(thirdWishIds, offeringsById, target.Day));
        }

        /// <summary>
        /// The question asked before a child is moved into an AG.
        /// </summary>
        public static string BuildMoveMessage(string studentName, string dayName, string targetDisplay, int wishRank,
            string? fromLabel, int afterCount, int? maxParticipants, bool firstOnTargetDay)
        {
            var sb = new StringBuilder();
            sb.Append($"{studentName} am {dayName} in „{targetDisplay}“ einteilen ({wishRank}. Wunsch)?");
            sb.Append("\n\n");
            if (!string.IsNullOrWhiteSpace(fromLabel))
                sb.Append($"Bisher: {fromLabel}\n");
            sb.Append(firstOnTargetDay
                ? "Das Kind hat an diesem Tag noch keine AG."
                : "Die bisherige AG des Kindes an diesem Tag wird ersetzt.");
            sb.Append($"\nBelegung danach: {FormatOccupancy(afterCount, maxParticipants)}");
            if (maxParticipants is > 0 && afterCount > maxParticipants.Value)
                sb.Append("\n\n⚠ Die AG ist danach überbelegt.");
            else if (IsAtOrOverCapacity(afterCount, maxParticipants))
                sb.Append("\n\n⚠ Die AG ist danach voll.");
            return sb.ToString();
        }

        private static OfferingWishInfo? AgOnDay(List<int>? ids, IReadOnlyDictionary<int, OfferingWishInfo> offeringsById, Day day)
        {
            if (ids == null)
                return null;

            foreach (var id in ids)
            {
                if (offeringsById.TryGetValue(id, out var offering) && offering.Type == OfferingType.AG && offering.Day == day)
                    return offering;
            }
            return null;
        }
    }
}
