using System.Collections.ObjectModel;

namespace GTP.Entities
{
    /// <summary>
    /// The figures of the evaluation as ReportService computes them. Each offering-type list holds
    /// four lines in a fixed order; the constants are their positions.
    /// </summary>
    public class Report
    {
        /// <summary>Line "Gruppen": groups needed per day.</summary>
        public const int GROUP_COUNT = 0;
        /// <summary>Line "Kinder (rechnerisch)": children weighted by the special-education factor.</summary>
        public const int STUDENT_COUNT = 2;
        /// <summary>Line "Kinder (angemeldet)": children booked, each counted once.</summary>
        public const int ACTUAL_STUDENT_COUNT = 3;

        public bool HasAbsentSchoolClasses { get; set; }

        public ObservableCollection<ReportLine> LunchTime { get; set; } = new ObservableCollection<ReportLine>();
        public ObservableCollection<ReportLine> Groups { get; set; } = new ObservableCollection<ReportLine>();
        public ObservableCollection<ReportLine> LearnTime { get; set; } = new ObservableCollection<ReportLine>();
        public ObservableCollection<ReportLine> AgGroups { get; set; } = new ObservableCollection<ReportLine>();

        public ObservableCollection<FullTimeOverviewReportLine> FulltimeStudentCount { get; set; } = new ObservableCollection<FullTimeOverviewReportLine>();
        public ObservableCollection<FullTimeClassOverviewReportLine> FulltimeClassOverview { get; set; } = new ObservableCollection<FullTimeClassOverviewReportLine>();
        public ObservableCollection<FullTimeClassOverviewReportLine> FulltimeClassOverviewDetailed { get; set; } = new ObservableCollection<FullTimeClassOverviewReportLine>();
    }
}
