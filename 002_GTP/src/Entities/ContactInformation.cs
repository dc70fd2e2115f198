namespace GTP.Entities
{
    /// <summary>
    /// The school's contact person for licence renewal (table ContactInformations); the newest
    /// primary entry is the one in use.
    /// </summary>
    public class ContactInformation
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string Email { get; set; }
        public bool IsPrimary { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
