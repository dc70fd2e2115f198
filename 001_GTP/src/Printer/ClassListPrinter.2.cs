/*
 * Prints the rows of a Telerik grid view as tables grouped by class. ToRawTables copies the grid
 * into one RawTable with an empty heading and asks Group to split it on the "Klasse" column with
 * headings formatted as "Klasse {0}". GenerateDocument then adds all resulting tables in the
 * requested orientation.
 */
namespace GTP.Printer
{
    using MigraDoc.DocumentObjectModel;
    using MigraDoc.DocumentObjectModel.Tables;
    using System.Collections.Generic;
    using Telerik.Windows.Controls;
    using GTP.Config;

    public class ClassListPrinter : AbstractPrinter
    {
        private RadGridView gridView;

        public ClassListPrinter(Configuration configuration, RadGridView gridView, string licenceOwner) : base(configuration, licenceOwner)
        {
            // The grid is only stored here and read when Print runs, so the output reflects the
            // grid's contents at that moment.
            this.gridView = gridView;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(ToRawTables(), orientation);
        }

        private List<RawTable> ToRawTables()
        {
            List<RawTable> rawTables = new List<RawTable>();

            RawTable tableAllStudents = RawTable.FromRadGridView(gridView, "");
            rawTables.AddRange(tableAllStudents.Group("Klasse", "Klasse {0}"));

            return rawTables;
        }

        private Document GenerateDocument(List<RawTable> rawTables, GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);

            AddCompleteTables(document, rawTables.ToArray(), true, true);

            return document;
        }
    }
}
