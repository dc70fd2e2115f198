namespace GTP.Entities
{
    /// <summary>
    /// Links a day offering to a class it is open for (join table).
    /// </summary>
    public class AdHocOfferingSchoolClass
    {
        public int AdHocOfferingId { get; set; }
        public AdHocOffering AdHocOffering { get; set; }
        public int SchoolClassId { get; set; }
        public SchoolClass SchoolClass { get; set; }
    }
}
