using System.Globalization;
using System.Text.Json.Serialization;

namespace GTP.Config
{
    /// <summary>
    /// Standard time of an offering type: start ("HH:mm") and length in minutes; the end and the
    /// range text follow from them.
    /// </summary>
    public class OfferingTimeConfiguration
    {
        public OfferingTimeConfiguration()
        {
        }

        public OfferingTimeConfiguration(string startTime, int duration)
        {
            StartTime = startTime;
            DurationMinutes = duration;
        }

        public string StartTime { get; set; }
        public int DurationMinutes { get; set; }

        /// <summary>
        /// Start plus duration as "HH:mm"; empty when the start is no time of day.
        /// </summary>
        [JsonIgnore]
        public string EndTime => TimeSpan.TryParse(StartTime, CultureInfo.InvariantCulture, out var start)
            ? start.Add(TimeSpan.FromMinutes(DurationMinutes)).ToString(@"hh\:mm")
            : string.Empty;

        /// <summary>
        /// "12:15 - 13:00".
        /// </summary>
        [JsonIgnore]
        public string TimeRange => $"{StartTime} - {EndTime}";
    }
}
