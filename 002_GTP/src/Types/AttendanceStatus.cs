namespace GTPPersistence.Repositories
{
    /// <summary>
    /// A child's attendance on a day (stored as its number in AttendanceEntries.Status).
    /// </summary>
    public enum AttendanceStatus
    {
        Present = 0,
        Absent = 1,
        PickedUp = 2
    }
}
