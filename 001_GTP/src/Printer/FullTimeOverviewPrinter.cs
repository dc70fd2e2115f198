/*
 * Builds a printable full-time overview from four grid views and a report. There are four
 * sections, each with a table copied from the matching grid view; when charts are enabled, bar
 * charts drawn from the report's matching collection follow each table. Sections are added in a
 * fixed order (learn time, AG groups, lunch, groups). They are separated by a page break when
 * charts are printed and by a blank line otherwise. An absence hint comes before everything when
 * the report has absent school classes.
 */
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using Telerik.Windows.Controls;
using GTP.Types;
using GTP.Extensions;

namespace GTP.Printer
{
    public class FullTimeOverviewPrinter : AbstractPrinter
    {
        /// <summary>
        /// Copied from the configuration once, in the constructor, so later configuration changes
        /// do not affect an existing printer. It decides both whether charts are drawn and which
        /// separator goes between sections.
        /// </summary>
        private bool printCharts;

        /// <summary>
        /// Each grid view supplies the rows and columns of one section's table.
        /// </summary>
        private RadGridView learntimeTable;
        private RadGridView agGroupTable;
        private RadGridView lunchTable;
        private RadGridView groupTable;

        /// <summary>
        /// Supplies the chart values and the absence flag; the table contents come from the grid
        /// views instead.
        /// </summary>
        private Report report;

        public FullTimeOverviewPrinter(Configuration configuration, RadGridView learntimeTable, RadGridView agGroupTable, RadGridView lunchTable, RadGridView groupTable, Report report, string licenceOwner) :
            base(configuration, licenceOwner)
        {
            this.printCharts = configuration.PrintCharts;
            this.learntimeTable = learntimeTable;
            this.agGroupTable = agGroupTable;
            this.lunchTable = lunchTable;
            this.groupTable = groupTable;
            this.report = report;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        private Document GenerateDocument(GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);

            // The hint is added first so it appears before any table.
            if (report.HasAbsentSchoolClasses)
            {
                AddHint(document, Common.Consts.ABSENT_HINT_MESSAGE);
            }

            AddReportSection(document, learntimeTable, OfferingType.LEARN_TIME.GetDescription(), report.LearnTime);

            // With charts each section takes more space, so the next one starts on a new page;
            // without them a single empty line keeps the tables apart. The same choice is repeated
            // after every section except the last.
            if (printCharts) { document.LastSection.AddPageBreak(); }
            else { document.LastSection.AddParagraph().AddLineBreak(); }

            AddReportSection(document, agGroupTable, "AG-Gruppen", report.AgGroups);

            if (printCharts) { document.LastSection.AddPageBreak(); }
            else { document.LastSection.AddParagraph().AddLineBreak(); }

            AddReportSection(document, lunchTable, OfferingType.LUNCH.GetDescription(), report.LunchTime);
            
            if (printCharts) { document.LastSection.AddPageBreak(); }
            else { document.LastSection.AddParagraph().AddLineBreak(); }
            
            AddReportSection(document, groupTable, OfferingType.GROUP_UNTIL_13.GetDescription(), report.Groups);

            return document;
        }

        /// <summary>
        /// Appends one section to the document's last section and returns the same document, which
        /// the caller does not use. The collection must be indexable by the Report row constants
        /// used below, because the charts read fixed rows from it.
        /// </summary>
        private Document AddReportSection(Document document, RadGridView gridView, string heading, 
            System.Collections.ObjectModel.ObservableCollection<ReportLine> collection)
        {
            // The two flags sit in the positions that GridViewPrinter fills with fullWidth and
            // newPageForEveryTable.
            AddCompleteTable(document, RawTable.FromRadGridView(gridView, heading), false, true);

            // Without charts the section consists of the table alone.
            if (!printCharts) return document;
            
            document.LastSection.AddParagraph().AddLineBreak();
            document.LastSection.AddParagraph().AddLineBreak();

            // A borderless table with two columns of half the page width places the two charts
            // side by side in one row; for a 17 cm page width each column is 8.5 cm.
            Table table = AddTable(document);
            table.Borders.Visible = false;

            table.AddColumn(GetPageWidth(document.LastSection) / 2);
            table.AddColumn(GetPageWidth(document.LastSection) / 2);

            Row row = table.AddRow();

            // Two series over Monday to Friday, the STUDENT_COUNT row and the ACTUAL_STUDENT_COUNT
            // row, so the chart compares both counts day by day.
            AddBarChart(row.Cells[0], "Kinder",
                new[] { "Mo", "Di", "Mi", "Do", "Fr" },
                new double[][]
                {
                    new[]
                    {
                        collection[Report.STUDENT_COUNT].Mon,
                        collection[Report.STUDENT_COUNT].Tue,
                        collection[Report.STUDENT_COUNT].Wed,
                        collection[Report.STUDENT_COUNT].Thu,
                        collection[Report.STUDENT_COUNT].Fri
                    },
                    new[]
                    {
                        collection[Report.ACTUAL_STUDENT_COUNT].Mon,
                        collection[Report.ACTUAL_STUDENT_COUNT].Tue,
                        collection[Report.ACTUAL_STUDENT_COUNT].Wed,
                        collection[Report.ACTUAL_STUDENT_COUNT].Thu,
                        collection[Report.ACTUAL_STUDENT_COUNT].Fri
                    },
                }
            );

            // The right cell charts only the GROUP_COUNT row, as one series over the same five
            // weekdays.
            AddBarChart(row.Cells[1], "Gruppen",
                new[] { "Mo", "Di", "Mi", "Do", "Fr" },
                new double[][]
                {
                    new[]
                    {
                        collection[Report.GROUP_COUNT].Mon,
                        collection[Report.GROUP_COUNT].Tue,
                        collection[Report.GROUP_COUNT].Wed,
                        collection[Report.GROUP_COUNT].Thu,
                        collection[Report.GROUP_COUNT].Fri
                    }
                }
            );

            return document;
        }
    }
}
