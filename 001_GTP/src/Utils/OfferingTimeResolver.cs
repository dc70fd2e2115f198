/*
 * Works out when a weekly offering takes place. An offering's own StartTime/EndTime win; where it
 * has none, the times configured for its offering type (start and duration) apply. Times are given
 * as "HH:mm"; text that is no time of day is ignored.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Types;

namespace GTP.Utils
{
    public static class OfferingTimeResolver
    {
        /// <summary>
        /// Start as "HH:mm", or an empty string when neither the offering nor its type has one.
        /// </summary>
        public static string EffectiveStart(Offering? offering, IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration>? offeringTimes)
            => Format(Start(offering, offeringTimes));

        /// <summary>
        /// End as "HH:mm": the offering's own end, else the effective start plus the type's duration;
        /// empty when it cannot be known.
        /// </summary>
        public static string EffectiveEnd(Offering? offering, IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration>? offeringTimes)
            => Format(End(offering, offeringTimes));

        /// <summary>
        /// The effective start for sorting; offerings without a known start sort last.
        /// </summary>
        public static TimeSpan EffectiveStartSortKey(Offering? offering, IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration>? offeringTimes)
            => Start(offering, offeringTimes) ?? TimeSpan.MaxValue;

        /// <summary>
        /// "13:00 - 13:45", only the start when no end is known, or an empty string.
        /// </summary>
        public static string FormatEffectiveRange(Offering? offering, IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration>? offeringTimes)
        {
            var start = Start(offering, offeringTimes);
            if (start == null)
                return string.Empty;

            var end = End(offering, offeringTimes);
            return end == null ? Format(start) : $"{Format(start)} - {Format(end)}";
        }

        private static TimeSpan? Start(Offering? offering, IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration>? offeringTimes)
        {
            if (offering == null)
                return null;
            return Parse(offering.StartTime) ?? Parse(TypeTimes(offering, offeringTimes)?.StartTime);
        }

        private static TimeSpan? End(Offering? offering, IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration>? offeringTimes)
        {
            if (offering == null)
                return null;

            var ownEnd = Parse(offering.EndTime);
            if (ownEnd != null)
                return ownEnd;

            var start = Start(offering, offeringTimes);
            var duration = TypeTimes(offering, offeringTimes)?.DurationMinutes ?? 0;
            return start != null && duration > 0 ? start.Value.Add(TimeSpan.FromMinutes(duration)) : null;
        }

        private static OfferingTimeConfiguration? TypeTimes(Offering offering, IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration>? offeringTimes)
            => offeringTimes != null && offeringTimes.TryGetValue(offering.OfferingType, out var times) ? times : null;

        private static TimeSpan? Parse(string? time)
            => !string.IsNullOrWhiteSpace(time) && TimeSpan.TryParse(time.Trim(), out var value) && value >= TimeSpan.Zero && value < TimeSpan.FromDays(1)
                ? value
                : null;

        private static string Format(TimeSpan? time) => time?.ToString(@"hh\:mm") ?? string.Empty;
    }
}
