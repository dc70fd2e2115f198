namespace GTP.Entities
{
    /// <summary>
    /// The contract types offered for Teacher.EmploymentType (Vertragsart); the field stays free
    /// text, so older values outside this list are kept.
    /// </summary>
    public static class EmploymentTypes
    {
        public static readonly string[] All =
        {
            "Festanstellung",
            "Befristete Anstellung",
            "Minijob",
            "Honorarkraft",
            "Ehrenamt",
            "FSJ/BFD"
        };
    }
}
