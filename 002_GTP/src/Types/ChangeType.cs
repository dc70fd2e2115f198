namespace GTP.Models
{
    /// <summary>
    /// What a batch assignment does to a child's offerings on a day.
    /// </summary>
    public enum ChangeType
    {
        None,
        Add,
        Replace,
        Remove
    }
}
