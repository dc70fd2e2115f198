namespace GTP.Entities
{
    /// <summary>
    /// A person allowed to pick a child up.
    /// </summary>
    public class PickupAuthorization
    {
        public string Name { get; set; }
        public string Relationship { get; set; }
        public string Phone { get; set; }
        public string Note { get; set; }
    }
}
