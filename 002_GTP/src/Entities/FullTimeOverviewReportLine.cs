namespace GTP.Entities
{
    /// <summary>
    /// The children with a given number of full-time days per week, per grade and in total, and
    /// the teacher hours they need.
    /// </summary>
    public class FullTimeOverviewReportLine
    {
        public double DaysInFulltime { get; set; }
        public int FirstClassFulltime { get; set; }
        public int SecondClassFulltime { get; set; }
        public int ThirdClassFulltime { get; set; }
        public int ForthClassFulltime { get; set; }
        /// <summary>Weighted by the special-education factor.</summary>
        public double StudentCount { get; set; }
        /// <summary>Each child counted once.</summary>
        public double ActualStudentCount { get; set; }
        public double TeacherFactorCount { get; set; }
        /// <summary>TeacherFactorCount scaled by the configured teacher factor (percent).</summary>
        public double TeacherFactorCountRes { get; set; }
    }
}
