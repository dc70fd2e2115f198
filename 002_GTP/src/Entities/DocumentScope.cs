namespace GTP.Entities
{
    /// <summary>
    /// What a stored document belongs to.
    /// </summary>
    public enum DocumentScope
    {
        WholeSchool = 0,
        SchoolClass = 1,
        Offering = 2,
        Student = 3
    }
}
