/*
 * Prints any grid view as a single table under the given heading and subheading. Print converts
 * the grid into a raw table carrying the heading, and GenerateDocument adds that table to a
 * freshly prepared document. No new page is forced per table, and fullWidth and subHeading are
 * passed through unchanged.
 */
using GTP.Common;
using GTP.Config;
using MigraDoc.DocumentObjectModel;
using Telerik.Windows.Controls;

namespace GTP.Printer
{
    public class GridViewPrinter : AbstractPrinter
    {
        private RadGridView gridView;
        private string heading;
        private string subHeading;
        private bool fullWidth;

        public GridViewPrinter(Configuration configuration, RadGridView gridView, string licenceOwner, string heading, string subHeading, bool fullWidth) :
            base(configuration, licenceOwner)
        {
            this.gridView = gridView;
            this.heading = heading;
            this.subHeading = subHeading;
            this.fullWidth = fullWidth;
        }
        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(RawTable.FromRadGridView(gridView, heading), false, orientation);
        }

        private Document GenerateDocument(RawTable rawTable, bool newPageForEveryTable, GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);

            // fullWidth comes from the constructor; newPageForEveryTable is always false when this
            // is reached through Print.
            AddCompleteTable(document, rawTable, fullWidth, newPageForEveryTable, subHeading);

            return document;
        }
    }
}
