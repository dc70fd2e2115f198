namespace GTP.Config
{
    /// <summary>
    /// The school's own data for the parent documents (privacy notice, consent form); the
    /// printers put it in place of their placeholders.
    /// </summary>
    public class SchoolInfo
    {
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string HeadOfSchool { get; set; }
        public string SchoolBoard { get; set; }
        public string FederalState { get; set; }
        public string SchoolLawBasis { get; set; }
        public string SchoolYear { get; set; }
        public string DataProtectionOfficer { get; set; }
        public string DataProtectionOfficerContact { get; set; }
        public string SupervisoryAuthority { get; set; }
        public string SupervisoryAuthorityAddress { get; set; }
        public string SupervisoryAuthorityWebsite { get; set; }
    }
}
