/*
 * Prints one full-width table with every bus child, one row per student. The constructor keeps
 * only students with IsBusChild set. CreateBusChildrenTable sorts them and turns each into a
 * nine-cell row. Print then adds a heading and that table to a document prepared in the requested
 * orientation.
 */
namespace GTP.Printer
{
    using MigraDoc.DocumentObjectModel;
    using MigraDoc.DocumentObjectModel.Tables;
    using System.Collections.Generic;
    using System.Linq;
    using GTP.Config;
    using GTP.Entities;

    public class BusChildrenListPrinter : AbstractPrinter
    {
        /// <summary>
        /// Holds bus children only, filtered once in the constructor; the other methods read this
        /// list but do not change it.
        /// </summary>
        private readonly List<Student> _students;

        public BusChildrenListPrinter(Configuration configuration, List<Student> students, string licenceOwner) : base(configuration, licenceOwner)
        {
            // Filtere nur Buskinder
            _students = students.Where(s => s.IsBusChild).ToList();
        }

        public override Document Print(GTPOrientation orientation)
        {
            // The heading is added before the table so it lands above the table in the last
            // section.
            Document document = PrepareDocument(orientation);

            // Überschrift hinzufügen
            AddHeading(document, document.LastSection, "Buskinder - Komplettliste", true, true);

            // Tabelle mit Buskindern erstellen
            RawTable busChildrenTable = CreateBusChildrenTable();

            // Tabelle zum Dokument hinzufügen
            AddCompleteTable(document, busChildrenTable, true, true);

            return document;
        }

        private RawTable CreateBusChildrenTable()
        {
            // The nine left-aligned columns are class, last name, first name, stop, then one per
            // weekday; each row below must add its cells in this same order.
            RawTable rawTable = new RawTable(new List<RawColumn>
            {
                new RawColumn
                {
                    Header = "Klasse",
                    Alignment = ParagraphAlignment.Left,
                },
                new RawColumn
                {
                    Header = "Nachname",
                    Alignment = ParagraphAlignment.Left,
                },
                new RawColumn
                {
                    Header = "Vorname",
                    Alignment = ParagraphAlignment.Left,
                },
                new RawColumn
                {
                    Header = "Haltstelle",
                    Alignment = ParagraphAlignment.Left,
                },
                new RawColumn
                {
                    Header = "Montag",
                    Alignment = ParagraphAlignment.Left,
                },
                new RawColumn
                {
                    Header = "Dienstag",
                    Alignment = ParagraphAlignment.Left,
                },
                new RawColumn
                {
                    Header = "Mittwoch",
                    Alignment = ParagraphAlignment.Left,
                },
                new RawColumn
                {
                    Header = "Donnerstag",
                    Alignment = ParagraphAlignment.Left,
                },
                new RawColumn
                {
                    Header = "Freitag",
                    Alignment = ParagraphAlignment.Left,
                },
            });

            // Schüler nach Klasse und Name sortieren
            List<Student> sortedStudents = _students
                .OrderBy(s => s.SchoolClass?.Name ?? "Zzz")
                .ThenBy(s => s.LastName)
                .ThenBy(s => s.FirstName)
                .ToList();

            // Rows are sorted by class name first. "Zzz" stands in for a missing class, so those
            // students fall after classes that sort lower, e.g. "5a", then "7b", then a student
            // with no class. Ties go by last name, then first name.
            foreach (var student in sortedStudents)
            {
                RawRow row = new RawRow();

                // Null values become empty strings so every row has exactly nine cells, keeping
                // cells aligned with the headers.
                row.Cells.Add(student.SchoolClass?.Name ?? "");
                row.Cells.Add(student.LastName ?? "");
                row.Cells.Add(student.FirstName ?? "");
                row.Cells.Add(student.BusInfo ?? "");
                row.Cells.Add(student.OfferingsMondayString ?? "");
                row.Cells.Add(student.OfferingsTuesdayString ?? "");
                row.Cells.Add(student.OfferingsWednesdayString ?? "");
                row.Cells.Add(student.OfferingsThursdayString ?? "");
                row.Cells.Add(student.OfferingsFridayString ?? "");

                rawTable.AddRow(row);
            }

            return rawTable;
        }
    }
}
