namespace GTP.Extensions
{
    /// <summary>
    /// Which view of the parent portal to open.
    /// </summary>
    public enum OnlineViewChoice
    {
        ParentView,
        ChildView
    }
}
