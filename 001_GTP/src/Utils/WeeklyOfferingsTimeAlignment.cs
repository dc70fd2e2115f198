/*
 * Groups weekly offerings into ordered time slots, so offerings with the same effective times line
 * up in one row. BuildTimeSlots turns each non-null offering into a slot key plus a start sort
 * key, merges equal keys and sorts the result. BelongsToSlot recomputes an offering's key to place
 * it in a slot, so both calls must get the same offeringTimes map.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Types;

namespace GTP.Utils
{
    public static class WeeklyOfferingsTimeAlignment
    {
        public readonly struct TimeSlot
        {
            public TimeSlot(string key, TimeSpan sortKey)
            {
                Key = key;
                SortKey = sortKey;
            }

            public string Key { get; }

            public TimeSpan SortKey { get; }
        }

        public static IReadOnlyList<TimeSlot> BuildTimeSlots(
            IEnumerable<Offering> offerings,
            IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration> offeringTimes)
        {
            // Duplicate keys collapse to one slot that keeps the smallest sort key. Equal sort
            // keys fall back to the key text, so rows keep a fixed order.
            return offerings
                .Where(o => o != null)
                .Select(o => new TimeSlot(GetTimeSlotKey(o, offeringTimes), GetStartSortKey(o, offeringTimes)))
                .GroupBy(slot => slot.Key)
                .Select(group => new TimeSlot(group.Key, group.Min(slot => slot.SortKey)))
                .OrderBy(slot => slot.SortKey)
                .ThenBy(slot => slot.Key)
                .ToList();
        }

        public static bool BelongsToSlot(
            Offering offering,
            TimeSlot slot,
            IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration> offeringTimes)
        {
            return offering != null && GetTimeSlotKey(offering, offeringTimes) == slot.Key;
        }

        public static string GetTimeSlotKey(
            Offering offering,
            IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration> offeringTimes)
        {
            var start = OfferingTimeResolver.EffectiveStart(offering, offeringTimes);
            var end = OfferingTimeResolver.EffectiveEnd(offering, offeringTimes);
            // The end is part of the key, so 08:00–09:30 and 08:00–10:00 become two slots. An
            // unparsable start gives one shared slot per offering type instead.
            return TimeSpan.TryParse(start, out _)
                ? $"time:{start}|{end}"
                : $"type:{(int)offering.OfferingType}";
        }

        private static TimeSpan GetStartSortKey(
            Offering offering,
            IReadOnlyDictionary<OfferingType, OfferingTimeConfiguration> offeringTimes)
        {
            return OfferingTimeResolver.EffectiveStartSortKey(offering, offeringTimes);
        }
    }
}
