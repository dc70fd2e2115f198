/*
 * Prints the rows currently shown in a Telerik grid as class lists. The grid is converted to one
 * raw table and split by the Kl. column into one table per class, each headed Klasse with that
 * value. All tables are then added to a document in the requested orientation.
 */
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Printer
{
    public class ClassListPrinter : AbstractPrinter
    {
        private Telerik.Windows.Controls.RadGridView gridView;

        public ClassListPrinter(
            GTP.Config.Configuration configuration,
            Telerik.Windows.Controls.RadGridView gridView,
            string licenceOwner
            ) : base(configuration, licenceOwner) 
        {
            this.gridView = gridView;
        }
        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(ToRawTables(), orientation);
        }
        private List<RawTable> ToRawTables()
        {
            var gridRawTable = RawTable.FromRadGridView(gridView, "");
            List<RawTable>  rawTables = new List<RawTable>();

            // Klasse {0} is the format string Group receives for each table heading.
            rawTables.AddRange(gridRawTable.Group("Kl.", "Klasse {0}"));
            return rawTables;
        }

        private Document GenerateDocument(List<RawTable> rawTables, GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            AddCompleteTables(document, rawTables.ToArray(), true, true);
            return document;
        }

    }
}
