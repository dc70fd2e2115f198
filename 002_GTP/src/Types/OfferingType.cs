using System.ComponentModel;
using System.Text.Json.Serialization;

namespace GTP.Types
{
    /// <summary>
    /// Serialized as the member name, so renaming a member breaks JSON that was already stored.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OfferingType
    {
        /// <summary>
        /// The Description texts are German labels; GROUP_UNTIL_13 is shown as Betreuung.
        /// </summary>
        [Description("Betreuung")]
        GROUP_UNTIL_13,
        [Description("Mittagessen")]
        LUNCH,
        [Description("Lernzeit")]
        LEARN_TIME,
        [Description("AG-Angebot")]
        AG,

        /// <summary>
        /// The two kinds of day offerings (AdHocOffering): on a fixed schedule, or chosen by the
        /// children on the day.
        /// </summary>
        [Description("Fester Stundenplan")]
        TageFixedSchedule,
        [Description("Tagesangebot")]
        TageAdHoc
    }
}
