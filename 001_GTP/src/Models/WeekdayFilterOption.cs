/*
 * Init-only pair of a weekday and its label. Unlike DayFilterOption, Day here is a nullable int
 * rather than the Day enum.
 */
namespace GTP.Models
{
    /// <summary>
    /// Auswahloption für den Wochentag im History-/Kontrollpanel-Filter.
    /// Day == null bedeutet "alle Wochentage".
    /// </summary>
    public sealed class WeekdayFilterOption
    {
        public int? Day { get; init; }
        public string Label { get; init; } = string.Empty;
    }
}
