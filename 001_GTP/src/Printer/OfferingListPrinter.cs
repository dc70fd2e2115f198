/*
 * Prints one section per offering, sorted by weekday and then acronym. It uses the same heading
 * and detail lines as the nine-column offering list. The table has four filled columns (running
 * number, name, class, extra info) and 20 columns with empty headers. Rows fill only the first
 * four of these, and a page break separates the offerings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using GTP.Extensions;
using GTP.Utils;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;

namespace GTP.Printer
{
    public class OfferingListPrinter : AbstractPrinter
    {
        private IEnumerable<Student> students;
        private IEnumerable<Offering> offerings;

        public OfferingListPrinter(
            Configuration configuration,
            IEnumerable<Student> students,
            IEnumerable<Offering> offerings,
            string licenceOwner) : base(configuration, licenceOwner)
        {
            this.students = students;
            this.offerings = offerings;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        private Document GenerateDocument(GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);


            // Sets how many columns with empty headers are appended after the four fixed columns,
            // giving 24 columns in total.
            int _weeks = 20;

            List<RawColumn> columns = new List<RawColumn>(new[] { 
                new RawColumn() { Header = "Lfd", Alignment = ParagraphAlignment.Right }, 
                new RawColumn() { Header = "Name", Alignment = ParagraphAlignment.Left }, 
                new RawColumn() { Header = "Klasse", Alignment = ParagraphAlignment.Left }, 
                new RawColumn() { Header = "Zusatz", Alignment = ParagraphAlignment.Left }
            });

            for (int i = 0; i < _weeks; i++)
            {
                columns.Add(new RawColumn() { Header = "", Alignment = ParagraphAlignment.Left });
            }

            int offidx = 0;
            // The second `OrderBy` is stable, so offerings end up ordered by day, with acronym
            // order kept within each day.
            foreach (var offering in offerings.OrderBy(o => o.Acronym).OrderBy(o => o.Day))
            {
                AddHeading(document, document.LastSection, $"{offering.Acronym} ({offering.Day.GetDescription()})", true, true);
                                
                if (!string.IsNullOrEmpty(offering.Name))
                {
                    if (string.IsNullOrEmpty(offering.Room))
                        document.LastSection.AddParagraph(offering.Name)
                            .AddLineBreak();
                    else document.LastSection.AddParagraph(offering.Name + " (" + offering.Room + ")")
                            .AddLineBreak();
                }
                
                if (offering.Teacher != null)
                {
                    document.LastSection.AddParagraph("Lehrkraft: " + offering.Teacher.Name)
                        .AddLineBreak();
                }
                
                if (!string.IsNullOrEmpty(offering.AdditionalInformation))
                {
                    document.LastSection.AddParagraph(offering.AdditionalInformation)
                        .AddLineBreak();
                }
                
                // An empty paragraph with a line break adds space between the offering details and
                // the table.
                document.LastSection.AddParagraph()
                    .AddLineBreak();

                // Every offering's table is built from the same column list, which is filled once
                // above.
                RawTable table = new RawTable(columns);
                int idx = 1;
                // Lists only students that participate in this offering, ordered by class name
                // (null class first) and then last name.
                foreach (Student student in students.Where(s => s.Participations.Select(p => p.OfferingId).Contains(offering.Id)).OrderBy(s => s.SchoolClass?.Name).ThenBy(s => s.LastName))
                {
                    RawRow row = new RawRow();
                    // The running number starts again at 1 for each offering.
                    row.Cells.Add((idx++).ToString());
                    row.Cells.Add(student.LastName + ", " + student.FirstName);
                    row.Cells.Add(student.SchoolClass != null ? student.SchoolClass.Name : "");
                    row.Cells.Add(student.AddInfo ?? "");
                    // Each row has four cells, so the 20 columns with empty headers get no text.
                    table.AddRow(row);
                }
                AddCompleteTable(document, table, true, true, null, false);

                // Skipped after the last offering, so no empty page follows.
                if (offidx != offerings.Count() - 1)
                {
                    document.LastSection.AddPageBreak();
                }

                offidx++;
            }

            return document;
        }
    }
}
