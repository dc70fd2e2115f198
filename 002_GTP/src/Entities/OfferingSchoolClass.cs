namespace GTP.Entities
{
    /// <summary>
    /// Links a weekly offering to a class it is open for (join table).
    /// </summary>
    public class OfferingSchoolClass
    {
        public int OfferingId { get; set; }
        public Offering Offering { get; set; }
        public int SchoolClassId { get; set; }
        public SchoolClass SchoolClass { get; set; }
    }
}
