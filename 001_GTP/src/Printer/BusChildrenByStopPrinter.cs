/*
 * Renders the bus children as one table per bus stop, each listing class, name and the five
 * weekday activity strings. The constructor keeps only students flagged as bus children.
 * CreateGroupedTables groups that filtered list by trimmed stop text, and CreateTableForBusStop
 * fills one table per group. With no bus children, only the heading is printed.
 */
using GTP.Config;
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Printer
{
    public class BusChildrenByStopPrinter : AbstractPrinter
    {
        private readonly List<Student> _students;
        
        public BusChildrenByStopPrinter(Configuration configuration, List<Student> students, string licenceOwner) 
            : base(configuration, licenceOwner)
        {
            // Filtered once at construction. A null list throws here, because LINQ's Where rejects
            // a null source.
            _students = students.Where(s => s.IsBusChild).ToList();
        }
        
        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            
            AddHeading(document, document.LastSection, "Buskinder nach Haltestelle", true, true);
            CreateGroupedTables(document);
            
            return document;
        }
        
        private void CreateGroupedTables(Document document)
        {
            // Null or whitespace-only stops share one placeholder group, and trimming merges "
            // Markt" and "Markt ". Otherwise keys must match exactly and case-sensitively, so
            // "markt" forms a group of its own.
            var groupedStudents = _students
                .GroupBy(s => string.IsNullOrWhiteSpace(s.BusInfo) ? "Keine Haltestelle angegeben" : s.BusInfo.Trim())
                .OrderBy(g => g.Key)
                .ToList();
                
            bool isFirstTable = true;
            
            foreach (var busStopGroup in groupedStudents)
            {
                // The spacer goes only between tables, never before the first one.
                if (!isFirstTable)
                {
                    // Add a blank paragraph as spacing between tables
                    document.LastSection.AddParagraph().AddLineBreak();
                }
                
                var table = CreateTableForBusStop(busStopGroup.Key, busStopGroup.ToList());
                // The last argument is true only for the first table.
                AddCompleteTable(document, table, true, isFirstTable);
                isFirstTable = false;
            }
        }
        
        private RawTable CreateTableForBusStop(string busStop, List<Student> studentsAtStop)
        {
            // Create the raw table with ONLY Class, LastName, FirstName and all 5 weekdays
            var table = new RawTable(
                new List<RawColumn>
                {
                    new RawColumn { Header = "Kl.", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Nachname", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Vorname", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Montag", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Dienstag", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Mittwoch", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Donnerstag", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Freitag", Alignment = ParagraphAlignment.Left }
                },
                $"Haltestelle: {busStop}"
            );
            
            // A student without a class sorts under "Zzz", e.g. after "4a", while the class cell
            // prints empty.
            foreach (var student in studentsAtStop.OrderBy(s => s.SchoolClass?.Name ?? "Zzz").ThenBy(s => s.LastName).ThenBy(s => s.FirstName))
            {
                var row = new RawRow();
                row.Cells.Add(student.SchoolClass?.Name ?? "");
                row.Cells.Add(student.LastName ?? "");
                row.Cells.Add(student.FirstName ?? "");
                row.Cells.Add(student.OfferingsMondayString ?? "");
                row.Cells.Add(student.OfferingsTuesdayString ?? "");
                row.Cells.Add(student.OfferingsWednesdayString ?? "");
                row.Cells.Add(student.OfferingsThursdayString ?? "");
                row.Cells.Add(student.OfferingsFridayString ?? "");
                
                table.AddRow(row);
            }
            
            return table;
        }
    }
}
