/*
 * Filter entries and chart data for the reports. DayFilterOption pairs an optional weekday with
 * its German label. HistoryChartPoint holds one dated value of an offering's time series together
 * with whether the offering took place. Both are immutable once built.
 */
using System;
using System.Collections.Generic;
using GTP.Types;

namespace GTP.Models
{
    /// <summary>
    /// Auswahloption für den Berichte-Tag-Filter. Day == null bedeutet "Alle Tage".
    /// </summary>
    public sealed class DayFilterOption
    {
        public Day? Day { get; }
        public string Label { get; }

        public DayFilterOption(Day? day, string label)
        {
            Day = day;
            Label = label;
        }

        public static IReadOnlyList<DayFilterOption> CreateList()
        {
            // Returns a new array on each call: the null "Alle Tage" entry first, then Monday to
            // Friday. Weekend days are not offered.
            return new[]
            {
                new DayFilterOption(null, "Alle Tage"),
                new DayFilterOption(GTP.Types.Day.MONDAY, "Montag"),
                new DayFilterOption(GTP.Types.Day.TUESDAY, "Dienstag"),
                new DayFilterOption(GTP.Types.Day.WEDNESDAY, "Mittwoch"),
                new DayFilterOption(GTP.Types.Day.THURSDAY, "Donnerstag"),
                new DayFilterOption(GTP.Types.Day.FRIDAY, "Freitag")
            };
        }
    }

    /// <summary>
    /// Ein Punkt der Wochendurchschnitt-Zeitreihe für die ausgewählte Angebots-Kachel.
    /// </summary>
    public sealed class HistoryChartPoint
    {
        public DateTime Date { get; init; }
        public double Value { get; init; }
        public string Category { get; init; } = string.Empty;
        public bool NotHeld { get; init; }
        public string? NotHeldReason { get; init; }
        /// <summary>
        /// Casts Value to int, so 7.8 shows as "7". Not-held points show "–".
        /// </summary>
        public string CountLabel => NotHeld ? "–" : ((int)Value).ToString();
        public string StatusLabel => NotHeld
            ? (!string.IsNullOrWhiteSpace(NotHeldReason)
                ? $"fand nicht statt – {NotHeldReason}"
                : "fand nicht statt")
            : "hat stattgefunden";
        /// <summary>
        /// Names the opposite of the current state, as the label for switching it.
        /// </summary>
        public string ToggleLabel => NotHeld ? "Doch stattgefunden" : "Nicht stattgefunden";
    }
}
