/*
 * Prints how many children attend full time on one to five days. A table copied from a grid view
 * comes first, then, when charts are enabled, two pie charts side by side. The left chart uses the
 * computed student counts and the right one the registered counts. Both read the report's
 * per-day-count entries in order from five days down to one day.
 */
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using Telerik.Windows.Controls;
using System.Linq;

namespace GTP.Printer
{
    public class FulltimeStudentCountPrinter : AbstractPrinter
    {
        /// <summary>
        /// Taken from the configuration at construction; when false, the document ends after the
        /// table.
        /// </summary>
        private bool printCharts;

        private RadGridView fulltimeStudentCountGridView;

        private Report report;

        public FulltimeStudentCountPrinter(Configuration configuration, RadGridView fulltimeStudentCountGridView, Report report, string licenceOwner) :
            base(configuration, licenceOwner)
        {
            this.printCharts = configuration.PrintCharts;
            this.fulltimeStudentCountGridView = fulltimeStudentCountGridView;
            this.report = report;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        private Document GenerateDocument(GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);

            if (report.HasAbsentSchoolClasses)
            {
                AddHint(document, Common.Consts.ABSENT_HINT_MESSAGE);
            }

            AddCompleteTable(document, RawTable.FromRadGridView(fulltimeStudentCountGridView,
                    "Tage im Ganztag - Anzahl Kinder"),
                false, true);

            if (!printCharts) return document;

            // A borderless table with two columns of half the page width, used only to place the
            // two charts next to each other.
            Table table = AddTable(document);
            table.Borders.Visible = false;
            table.AddColumn(GetPageWidth(document.LastSection) / 2);
            table.AddColumn(GetPageWidth(document.LastSection) / 2);

            Row row = table.AddRow();

            // Single throws unless exactly one entry has the given DaysInFulltime, so
            // FulltimeStudentCount must hold exactly one entry for each of 5, 4, 3, 2 and 1.
            // Labels and values are listed in the same order, so slice i gets label i.
            AddPieChart(row.Cells[0], new[] { "5 Tage", "4 Tage", "3 Tage", "2 Tage", "1 Tag" },
                new[] {
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 5).Single().StudentCount, 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 4).Single().StudentCount, 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 3).Single().StudentCount, 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 2).Single().StudentCount, 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 1).Single().StudentCount 
                    }, "Kinder (rechnerisch)");

            // Same lookup order as the left chart but reading ActualStudentCount, so slice
            // positions and labels match across both charts.
            AddPieChart(row.Cells[1], new[] { "5 Tage", "4 Tage", "3 Tage", "2 Tage", "1 Tag" },
                new[] { 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 5).Single().ActualStudentCount, 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 4).Single().ActualStudentCount, 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 3).Single().ActualStudentCount, 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 2).Single().ActualStudentCount, 
                        report.FulltimeStudentCount.Where(o => o.DaysInFulltime == 1).Single().ActualStudentCount 
                    }, "Kinder (angemeldet)");

            return document;
        }
    }
}
