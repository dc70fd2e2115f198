/*
 * Holds one offering's occupancy against its participant limit for the occupancy report. From
 * builds the item: it turns null texts into empty strings, derives the bar width and the level
 * keyword, and stores Max only when it is positive. Label, Tooltip and FillRatio are then computed
 * from those stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Models
{
    /// <summary>
    /// Eine Offering mit aktueller Belegung vs. max. Teilnehmerzahl für den Belegungsreport.
    /// </summary>
    public sealed class OccupancyReportItem
    {
        public string Acronym { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string DayDisplay { get; init; } = string.Empty;
        public int DaySort { get; init; }
        public string TypeDisplay { get; init; } = string.Empty;
        public string TeacherName { get; init; } = string.Empty;
        public int Occupancy { get; init; }
        public int? Max { get; init; }
        public double BarPercent { get; init; }
        public string Level { get; init; } = "Open";
        /// <summary>
        /// Bar width as a fraction, e.g. 85 becomes 0.85.
        /// </summary>
        public double FillRatio => BarPercent / 100.0;
        public string Label => Max is int max && max > 0 ? $"{Occupancy} / {Max}" : Occupancy.ToString();
        public string Tooltip => Max is int m && m > 0
            ? $"{Occupancy} von max. {Max} Teilnehmern"
            : "Keine maximale Teilnehmerzahl hinterlegt";

        public static OccupancyReportItem From(
            string acronym,
            string name,
            string dayDisplay,
            int daySort,
            string typeDisplay,
            string teacherName,
            int occupancy,
            int? max)
        {
            int m = max.GetValueOrDefault();
            string level;
            double barPercent;
            // Without a positive limit the item is "Open" with a full bar and Max stored as null,
            // so Label shows only the count.
            if (m <= 0)
            {
                level = "Open";
                barPercent = 100;
            }
            else
            {
                // For example, 17 of 20 gives 85 %, level "High", bar 85 and Label "17 / 20".
                // Exactly 20 of 20 is "Full". 25 of 20 gives 125 %, the bar is capped at 100, and
                // the level is "Over".
                double rawPercent = occupancy * 100.0 / m;
                barPercent = Math.Min(100, rawPercent);
                if (occupancy > m)
                    level = "Over";
                else if (rawPercent >= 100)
                    level = "Full";
                else if (rawPercent >= 85)
                    level = "High";
                else if (rawPercent >= 50)
                    level = "Mid";
                else
                    level = "Low";
            }

            return new OccupancyReportItem
            {
                Acronym = acronym ?? string.Empty,
                Name = name ?? string.Empty,
                DayDisplay = dayDisplay ?? string.Empty,
                DaySort = daySort,
                TypeDisplay = typeDisplay ?? string.Empty,
                TeacherName = teacherName ?? string.Empty,
                Occupancy = occupancy,
                Max = max is int value && value > 0 ? value : null,
                BarPercent = barPercent,
                Level = level
            };
        }
    }
}
