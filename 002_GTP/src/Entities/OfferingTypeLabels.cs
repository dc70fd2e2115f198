namespace GTP.Entities
{
    /// <summary>
    /// The school's own names for the four offering types (table OfferingTypeLabels); a null
    /// label keeps the standard name.
    /// </summary>
    public class OfferingTypeLabels
    {
        public int Id { get; set; }
        public string? GroupUntil13Label { get; set; }
        public string? LunchLabel { get; set; }
        public string? LearnTimeLabel { get; set; }
        public string? AgLabel { get; set; }
    }
}
