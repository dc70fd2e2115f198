namespace GTP.Entities
{
    /// <summary>
    /// A child's booking of one weekly offering (table Participations).
    /// </summary>
    public class Participation
    {
        public int Id { get; set; }
        public int StudentId { get; set; }
        public Student Student { get; set; }
        public int OfferingId { get; set; }
        public Offering? Offering { get; set; }
    }
}
