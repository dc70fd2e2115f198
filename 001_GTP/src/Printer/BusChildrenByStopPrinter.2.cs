/*
 * Prints the bus children as one table per bus stop, below a single page heading. The constructor
 * keeps only students flagged as bus children; Print prepares the document, adds the heading and
 * calls CreateGroupedTables, which builds one RawTable per stop through CreateTableForBusStop and
 * passes it to AddCompleteTable from the base class.
 */
using MigraDoc.DocumentObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Printer
{
    public class BusChildrenByStopPrinter : AbstractPrinter
    {
        /// <summary>
        /// Filled once at construction with a new list from ToList, so later changes to the list
        /// passed in do not affect it.
        /// </summary>
        private readonly List<GTP.Entities.Student> _students;

        public BusChildrenByStopPrinter(GTP.Config.Configuration configuration, List<GTP.Entities.Student> students, string licenceOwner)
            : base(configuration, licenceOwner)
        {
            _students = students.Where(s => s.IsBusChild).ToList();
        }

        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);

            // Heading
            AddHeading(document, document.LastSection, "Buskinder nach Haltestelle");

            // Always print a separate table for each Haltestelle
            CreateGroupedTables(document);

            return document;
        }

        /// <summary>
        /// Stops are grouped by trimmed BusInfo, so " Stop A" and "Stop A" share a table, and
        /// students with a blank value form one placeholder group; groups are sorted by that key
        /// text, the placeholder included.
        /// </summary>
        private void CreateGroupedTables(Document document)
        {
            // Group students by bus stop
            var grouped = _students
                .GroupBy(s => string.IsNullOrWhiteSpace(s.BusInfo) ? "Keine Haltestelle angegeben" : s.BusInfo.Trim())
                .OrderBy(g => g.Key)
                .ToList();

            // Only the first table is passed as first: later ones get a line break here plus
            // another one above their heading from AddHeading.
            bool isFirstTable = true;
            foreach (var group in grouped)
            {
                if (!isFirstTable)
                {
                    // Vertical space before subsequent tables
                    document.LastSection.AddParagraph().AddLineBreak();
                }

                var tableData = CreateTableForBusStop(group.Key, group.ToList());
                AddCompleteTable(document, tableData, true, isFirstTable, null, false);
                isFirstTable = false;
            }
        }

        private RawTable CreateTableForBusStop(string busStop, List<GTP.Entities.Student> studentsAtStop)
        {
            var columns = new List<RawColumn>
            {
                new RawColumn { Header = "Klasse", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Nachname", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Vorname", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Montag", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Dienstag", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Mittwoch", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Donnerstag", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Freitag", Alignment = ParagraphAlignment.Left }
            };

            // The table heading is the stop name behind a fixed prefix. Students without a class
            // are sorted by the key Zzz, placing them after classes whose names sort earlier.
            var rawTable = new RawTable(columns, "Haltestelle: " + busStop);

            // Sort students by school class and name
            var studentsByClass = studentsAtStop
                .OrderBy(s => s.SchoolClass?.Name ?? "Zzz")
                .ThenBy(s => s.LastName)
                .ThenBy(s => s.FirstName)
                .ToList();

            // Add students in this group
            foreach (var student in studentsByClass)
            {
                // Cells are added in the same order as the eight columns above; missing values
                // become empty strings.
                var row = new RawRow();
                
                // Class
                row.Cells.Add(student.SchoolClass?.Name ?? "");
                
                // Last Name
                row.Cells.Add(student.LastName ?? "");
                
                // First Name
                row.Cells.Add(student.FirstName ?? "");
                
                // Weekly offerings
                row.Cells.Add(student.OfferingsMondayString ?? "");    // Montag
                row.Cells.Add(student.OfferingsTuesdayString ?? "");   // Dienstag
                row.Cells.Add(student.OfferingsWednesdayString ?? ""); // Mittwoch
                row.Cells.Add(student.OfferingsThursdayString ?? "");  // Donnerstag
                row.Cells.Add(student.OfferingsFridayString ?? "");    // Freitag
                
                rawTable.AddRow(row);
            }

            return rawTable;
        }
    }
}
