/*
 * Prints one section per offering, sorted by weekday and then acronym. Each section has a heading
 * with the acronym and day, the name and room, the teacher and any additional information,
 * followed by a numbered table of the participating students. Each row also shows the student's
 * offering strings for Monday to Friday. A page break separates the offerings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using GTP.Utils;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;

namespace GTP.Printer
{
    public class OfferingList2Printer : AbstractPrinter
    {
        /// <summary>
        /// Both sequences are enumerated again for each offering; `offerings.Count()` is also
        /// called once per offering.
        /// </summary>
        private IEnumerable<Student> students;
        private IEnumerable<Offering> offerings;

        public OfferingList2Printer(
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
            // Nine columns: running number, name, class, extra info and the five weekdays; the
            // same column list is used for each offering's table.
            List<RawColumn> columns = new List<RawColumn>(new[] { 
                new RawColumn() { Header = "Lfd", Alignment = ParagraphAlignment.Right }, 
                new RawColumn() { Header = "Name", Alignment = ParagraphAlignment.Left }, 
                new RawColumn() { Header = "Klasse", Alignment = ParagraphAlignment.Left }, 
                new RawColumn() { Header = "Zusatz", Alignment = ParagraphAlignment.Left },
                new RawColumn() { Header = "Mo", Alignment = ParagraphAlignment.Left },
                new RawColumn() { Header = "Di", Alignment = ParagraphAlignment.Left },
                new RawColumn() { Header = "Mi", Alignment = ParagraphAlignment.Left },
                new RawColumn() { Header = "Do", Alignment = ParagraphAlignment.Left },
                new RawColumn() { Header = "Fr", Alignment = ParagraphAlignment.Left },
            });
            
            int offidx = 0;
            // LINQ's `OrderBy` sorts stably, so the second `OrderBy` sorts by day while keeping
            // acronym order within each day.
            foreach (var offering in offerings.OrderBy(o => o.Acronym).OrderBy(o => o.Day))
            {
                AddHeading(document, document.LastSection, $"{offering.Acronym} ({offering.Day.GetDescription()})", true, true);

                // Name and room share one paragraph, and the room is added only when it is set.
                // Nothing is written when the name is empty, even if a room is set.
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

                // An empty paragraph ending in a line break adds space before the table.
                document.LastSection.AddParagraph()
                    .AddLineBreak();

                RawTable table = new RawTable(columns);
                int idx = 1;
                // Takes students with a participation whose `OfferingId` matches this offering,
                // sorted by class name and then last name. Students without a class have a null
                // key, which the default string comparer sorts first.
                foreach (Student student in students.Where(s => s.Participations.Select(p => p.OfferingId).Contains(offering.Id)).OrderBy(s => s.SchoolClass?.Name).ThenBy(s => s.LastName))
                { 
                    RawRow row = new RawRow();
                    // Numbering restarts at 1 for each offering.
                    row.Cells.Add((idx++).ToString());
                    row.Cells.Add(student.LastName + ", " + student.FirstName);
                    row.Cells.Add(student.SchoolClass != null ? student.SchoolClass.Name : "");
                    row.Cells.Add(student.AddInfo ?? "");
                    row.Cells.Add(student.OfferingsMondayString);
                    row.Cells.Add(student.OfferingsTuesdayString);
                    row.Cells.Add(student.OfferingsWednesdayString);
                    row.Cells.Add(student.OfferingsThursdayString);
                    row.Cells.Add(student.OfferingsFridayString);
                    table.AddRow(row);
                }
                AddCompleteTable(document, table, true, true, null, false);

                // Breaks the page after every offering except the last.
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
