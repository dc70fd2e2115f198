/*
 * The weekdays Monday to Friday, each tagged with its German display name in a Description
 * attribute.
 */
using System.ComponentModel;

namespace GTP.Types
{
    public enum Day
    {
        [Description("Montag")]
        MONDAY,
        [Description("Dienstag")]
        TUESDAY,
        [Description("Mittwoch")]
        WEDNESDAY,
        [Description("Donnerstag")]
        THURSDAY,
        [Description("Freitag")]
        FRIDAY
    }
}
