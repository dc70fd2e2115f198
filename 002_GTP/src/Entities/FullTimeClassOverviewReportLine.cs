namespace GTP.Entities
{
    /// <summary>
    /// One row of the full-time overview per class or grade: how many children come on one to
    /// five full-time days. A grade row has IsGradeLevel, the closing sum row IsTotalRow.
    /// </summary>
    public class FullTimeClassOverviewReportLine
    {
        public string ClassName { get; set; }
        public bool IsGradeLevel { get; set; }
        public bool IsTotalRow { get; set; }
        public double OneDay { get; set; }
        public double TwoDays { get; set; }
        public double ThreeDays { get; set; }
        public double FourDays { get; set; }
        public double FiveDays { get; set; }
        public double Total { get; set; }
    }
}
