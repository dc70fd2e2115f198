/*
 * Prints the weekly learn-time student count as one table copied from a grid view, preceded by the
 * absence hint when the report has absent school classes. The heading joins the learn-time
 * offering's description with a fixed German suffix.
 */
using GTP.Extensions;
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using Telerik.Windows.Controls;
using GTP.Types;

namespace GTP.Printer
{
    public class LearnTimeStudentCountPrinter : AbstractPrinter
    {
        private bool printCharts;

        private RadGridView gridList;

        /// <summary>
        /// Read only for the absence flag; the table content comes entirely from the grid view.
        /// </summary>
        private Report report;

        public LearnTimeStudentCountPrinter(Configuration configuration, RadGridView gridList, Report report, string licenceOwner) :
            base(configuration, licenceOwner)
        {
            this.printCharts = configuration.PrintCharts;
            this.gridList = gridList;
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

            // Uses the same positional flags as the other grid-based tables, and no charts follow
            // the table.
            AddCompleteTable(document, RawTable.FromRadGridView(gridList,
                    OfferingType.LEARN_TIME.GetDescription() + " in der Woche - Anzahl Kinder"),
                false, true);

            return document;
        }       
    }
}
