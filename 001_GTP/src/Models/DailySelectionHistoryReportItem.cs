/*
 * Carries one attendance-history report row per offering and weekday. It holds counts across the
 * days the offering was held, the number of days it did not take place, an optional average fill
 * and the chart points. All values are init-only. The label properties turn them into display text
 * and show "–" where there is nothing to show.
 */
using GTP.Types;
using System;
using System.Collections.Generic;

namespace GTP.Models
{
    /// <summary>
    /// Öffentliche Datenzeile für den Bericht zum Teilnahmeverlauf eines Angebots an einem Tag.
    /// </summary>
    public sealed class DailySelectionHistoryReportItem
    {
        public string Acronym { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string DayDisplay { get; init; } = string.Empty;
        public int OfferingExternalId { get; init; }
        public int DaySort { get; init; }
        public int DaysOffered { get; init; }
        public int NotHeldDays { get; init; }
        public double AverageCount { get; init; }
        public int MinCount { get; init; }
        public int MaxCount { get; init; }
        public double? AverageFillPercent { get; init; }
        public IReadOnlyList<HistoryChartPoint> Points { get; init; } = Array.Empty<HistoryChartPoint>();

        public bool HasComparableDays => DaysOffered > 0;
        /// <summary>
        /// Formatted with the current culture, so 12.34 becomes "12.3" or "12,3" depending on the
        /// decimal separator.
        /// </summary>
        public string AverageLabel => HasComparableDays ? AverageCount.ToString("0.0") : "–";
        public string MinLabel => HasComparableDays ? MinCount.ToString() : "–";
        public string MaxLabel => HasComparableDays ? MaxCount.ToString() : "–";
        public string NotHeldLabel => NotHeldDays > 0 ? NotHeldDays.ToString() : "–";
        public string FillLabel => AverageFillPercent.HasValue ? $"{AverageFillPercent.Value:0.0} %" : "–";
        /// <summary>
        /// Falls back to the acronym alone when the name is blank.
        /// </summary>
        public string DisplayLabel => string.IsNullOrWhiteSpace(Name)
            ? Acronym
            : $"{Acronym} – {Name}";
    }
}
