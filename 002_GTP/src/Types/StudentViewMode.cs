namespace GTP.ViewModels
{
    /// <summary>
    /// The children grid's mode: weekly bookings or the day's presence.
    /// </summary>
    public enum StudentViewMode
    {
        Week,
        Presence
    }
}
