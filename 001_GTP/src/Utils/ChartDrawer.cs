/*
 * Fills Telerik charts from a Report. The public Draw passes four ReportLine collections, one for
 * each pair of bar charts, to a private overload, which builds Monday-to-Friday bar series. It
 * then fills two pie charts with one slice per number of fulltime days. Every chart is cleared
 * before it is refilled, so calling Draw again replaces what is shown instead of adding to it.
 * Each pie chart must already hold at least one series, because the code only rebuilds the points
 * of its first series.
 */
using GTP.Entities;
using System.Collections.ObjectModel;
using System.Linq;
using Telerik.Charting;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;

namespace GTP.Utils
{
    public static class ChartDrawer
    {
        public static void Draw(Report report,
            RadCartesianChart lunchStudentsChart, RadCartesianChart lunchGroupsChart,
            RadCartesianChart groupStudentsChart, RadCartesianChart groupGroupsChart,
            RadCartesianChart learnTimeStudentsChart, RadCartesianChart learnTimeGroupsChart,
            RadCartesianChart agGroupsStudentsChart, RadCartesianChart agGroupsGroupsChart,
            RadPieChart fullTimePieChart, RadPieChart fullTimePieChart2)
        {
            Draw(report.LunchTime, lunchStudentsChart, lunchGroupsChart);
            Draw(report.LearnTime, learnTimeStudentsChart, learnTimeGroupsChart);
            Draw(report.Groups, groupStudentsChart, groupGroupsChart);
            Draw(report.AgGroups, agGroupsStudentsChart, agGroupsGroupsChart);

            // First() throws InvalidOperationException if the pie chart has no series.
            var series = fullTimePieChart.Series.First();
            // Old slices are removed so that a second call does not stack slices from two reports.
            series.DataPoints.Clear();
            // Descending order puts the most days first, e.g. 5, 4, 3, 2, 1.
            foreach (var row in report.FulltimeStudentCount.OrderByDescending(o => o.DaysInFulltime))
            {
                // Rows with no students are skipped, so no zero-sized slice or empty legend entry
                // appears.
                if (row.StudentCount > 0)
                {
                    // Chooses the singular for one day ("1 Tag") and the plural otherwise, e.g. 3
                    // gives "3 Tage".
                    var label = row.DaysInFulltime == 1 ? "1 Tag" : $"{row.DaysInFulltime} Tage";
                    series.DataPoints.Add(new PieDataPoint
                    {
                        Label = label,
                        Value = row.StudentCount
                    });
                }
            }

            // Same steps as the first pie, but slices are sized and filtered by ActualStudentCount
            // instead of StudentCount.
            var series2 = fullTimePieChart2.Series.First();
            series2.DataPoints.Clear();
            foreach (var row in report.FulltimeStudentCount.OrderByDescending(o => o.DaysInFulltime))
            {
                if (row.ActualStudentCount > 0)
                {
                    var label = row.DaysInFulltime == 1 ? "1 Tag" : $"{row.DaysInFulltime} Tage";
                    series2.DataPoints.Add(new PieDataPoint
                    {
                        Label = label,
                        Value = row.ActualStudentCount
                    });
                }
            }
        }

        /// <summary>
        /// The collection is read by fixed row indexes from Report (STUDENT_COUNT,
        /// ACTUAL_STUDENT_COUNT, GROUP_COUNT), so it must contain those rows or the indexer throws.
        /// Each row gives one value per weekday, Mon to Fri.
        /// </summary>
        private static void Draw(ObservableCollection<ReportLine> collection, RadCartesianChart studentsChart, RadCartesianChart groupsChart)
        {
            // All series are replaced, not updated, so no series from an earlier report remains.
            studentsChart.Series.Clear();
            // Both student series use Stack, so on each day the actual student count is drawn on
            // top of the student count in one bar.
            studentsChart.Series.Add(new BarSeries
            {
                CombineMode = ChartSeriesCombineMode.Stack,
                DataPoints =
                {
                    new CategoricalDataPoint { Category = "Mo", Value = collection[Report.STUDENT_COUNT].Mon },
                    new CategoricalDataPoint { Category = "Di", Value = collection[Report.STUDENT_COUNT].Tue },
                    new CategoricalDataPoint { Category = "Mi", Value = collection[Report.STUDENT_COUNT].Wed },
                    new CategoricalDataPoint { Category = "Do", Value = collection[Report.STUDENT_COUNT].Thu },
                    new CategoricalDataPoint { Category = "Fr", Value = collection[Report.STUDENT_COUNT].Fri }
                }
            });
            // Second stacked series, from the ACTUAL_STUDENT_COUNT row, with the same five weekday
            // categories so the bars line up.
            studentsChart.Series.Add(new BarSeries
            {
                CombineMode = ChartSeriesCombineMode.Stack,
                DataPoints =
                {
                    new CategoricalDataPoint { Category = "Mo", Value = collection[Report.ACTUAL_STUDENT_COUNT].Mon },
                    new CategoricalDataPoint { Category = "Di", Value = collection[Report.ACTUAL_STUDENT_COUNT].Tue },
                    new CategoricalDataPoint { Category = "Mi", Value = collection[Report.ACTUAL_STUDENT_COUNT].Wed },
                    new CategoricalDataPoint { Category = "Do", Value = collection[Report.ACTUAL_STUDENT_COUNT].Thu },
                    new CategoricalDataPoint { Category = "Fr", Value = collection[Report.ACTUAL_STUDENT_COUNT].Fri }
                }
            });
            // The groups chart gets a single unstacked series from the GROUP_COUNT row.
            groupsChart.Series.Clear();
            groupsChart.Series.Add(new BarSeries
            {
                DataPoints =
                {
                    new CategoricalDataPoint { Category = "Mo", Value = collection[Report.GROUP_COUNT].Mon },
                    new CategoricalDataPoint { Category = "Di", Value = collection[Report.GROUP_COUNT].Tue },
                    new CategoricalDataPoint { Category = "Mi", Value = collection[Report.GROUP_COUNT].Wed },
                    new CategoricalDataPoint { Category = "Do", Value = collection[Report.GROUP_COUNT].Thu },
                    new CategoricalDataPoint { Category = "Fr", Value = collection[Report.GROUP_COUNT].Fri }
                }
            });
        }
    }
}
