/*
 * Renders all bus children in one table, with class, name, stop text and the five weekday activity
 * strings for each child. The constructor filters the given students to bus children. Print then
 * adds the heading and the table built by CreateBusChildrenTable.
 */
using GTP.Config;
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Printer
{
    public class BusChildrenListPrinter : AbstractPrinter
    {
        /// <summary>
        /// Holds only the bus children from the constructor's list, in their original order.
        /// Sorting happens each time the table is built.
        /// </summary>
        private readonly List<Student> _students;
        
        public BusChildrenListPrinter(Configuration configuration, List<Student> students, string licenceOwner) 
            : base(configuration, licenceOwner)
        {
            // Filtered once at construction. A null students list throws here, because LINQ's
            // Where rejects a null source.
            _students = students.Where(s => s.IsBusChild).ToList();
        }
        
        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            
            AddHeading(document, document.LastSection, "Buskinder - Komplettliste", true, true);
            var table = CreateBusChildrenTable();
            // The table is added even when it holds no rows.
            AddCompleteTable(document, table, true, true);
            
            return document;
        }
        
        private RawTable CreateBusChildrenTable()
        {
            // Create the raw table with specified columns
            var table = new RawTable(
                new List<RawColumn>
                {
                    new RawColumn { Header = "Kl.", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Nachname", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Vorname", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Haltstelle", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Montag", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Dienstag", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Mittwoch", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Donnerstag", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Freitag", Alignment = ParagraphAlignment.Left }
                }
            );
            
            // Rows sort by class, then last name, then first name. A missing class sorts under
            // "Zzz", e.g. after "4a", while its cell prints empty.
            foreach (var student in _students.OrderBy(s => s.SchoolClass?.Name ?? "Zzz").ThenBy(s => s.LastName).ThenBy(s => s.FirstName))
            {
                var row = new RawRow();
                row.Cells.Add(student.SchoolClass?.Name ?? "");
                row.Cells.Add(student.LastName ?? "");
                row.Cells.Add(student.FirstName ?? "");
                // The stop is printed as stored, untrimmed and without a placeholder, so a blank
                // stop leaves the cell empty.
                row.Cells.Add(student.BusInfo ?? "");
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
