/*
 * Prints one page per offering, ordered by weekday and then acronym. Each page has a heading of
 * acronym and weekday, optional name, room, teacher and note lines, and a table of the pupils
 * booked into that offering. The column layout is built once and reused for every offering's
 * RawTable, and every row fills its nine cells in that same order. Rows come from filtering all
 * pupils by their participation records and show each pupil's bookings for all five weekdays, not
 * just the offering's own day.
 */
using System.Linq;
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using GTP.Utils;
using MigraDoc.DocumentObjectModel;

namespace GTP.Printer
{
    /// <summary>
    /// Printer for offering lists showing students participating in each offering
    /// Table columns: Lfd (sequential number), Name, Class, Additional Info, Mo-Fr (offerings per weekday)
    /// </summary>
    public class OfferingList2Printer : AbstractPrinter
    {
        private IEnumerable<Student> students;
        private IEnumerable<Offering> offerings;

        public OfferingList2Printer(Configuration configuration, IEnumerable<Student> students, IEnumerable<Offering> offerings, string licenceOwner) : base(configuration, licenceOwner)
        {
            this.students = students;
            this.offerings = offerings;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        /// <summary>
        /// Generates the complete offering list document
        /// </summary>
        private Document GenerateDocument(GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);

            // Define table columns: Lfd, Name, Class, Additional Info, weekdays (Mo, Di, Mi, Do, Fr)
            List<RawColumn> columns =
            [
                new RawColumn { Header = "Lfd", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right },
                new RawColumn { Header = "Name", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left },
                new RawColumn { Header = "Kl.", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left },
                new RawColumn { Header = "Zusatz", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left }
            ];
            columns.Add(new RawColumn { Header = "Mo", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left });
            columns.Add(new RawColumn { Header = "Di", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left });
            columns.Add(new RawColumn { Header = "Mi", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left });
            columns.Add(new RawColumn { Header = "Do", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left });
            columns.Add(new RawColumn { Header = "Fr", Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left });

            // Counts the offerings already printed, so that the last one can be recognised and
            // left without a trailing page break.
            int counter = 0;

            // OrderBy is a stable sort, so ordering by Day after Acronym keeps the acronym order
            // within each day, for example Monday AG, Monday Chor, Tuesday AG.
            foreach (Offering offering in offerings.OrderBy(o => o.Acronym).OrderBy(o => o.Day))
            {
                // Add heading for current offering
                AddHeading(document, document.LastSection, $"{offering.Acronym} ({EnumHelper.GetDescription(offering.Day)})", true);
                
                if (!string.IsNullOrEmpty(offering.Name))
                {
                    // The room is printed only together with a name; an offering without a name
                    // shows no room line.
                    if (string.IsNullOrEmpty(offering.Room))
                    {
                        document.LastSection.AddParagraph(offering.Name).AddLineBreak();
                    }
                    else
                    {
                        document.LastSection.AddParagraph(offering.Name + " (" + offering.Room + ")").AddLineBreak();
                    }
                }
                if (offering.Teacher != null)
                {
                    document.LastSection.AddParagraph("Lehrkraft: " + offering.Teacher.Name).AddLineBreak();
                }
                if (!string.IsNullOrEmpty(offering.AdditionalInformation))
                {
                    document.LastSection.AddParagraph(offering.AdditionalInformation).AddLineBreak();
                }
                // The empty paragraph with a line break adds space between the description lines
                // and the table.
                document.LastSection.AddParagraph().AddLineBreak();
                
                // Create table for participating students
                RawTable table = new RawTable(columns);
                // Numbering restarts at 1 for every offering's table.
                int sequentialNumber = 1;

                // Sort students first by class name, then by last name
                foreach (Student student in students
                    .Where(s => s.Participations.Select(p => p.OfferingId).Contains(offering.Id))
                    .OrderBy(s => s.SchoolClass?.Name)
                    .ThenBy(s => s.LastName))
                {
                    // Cells are added in the same order as the columns list. Pupils without a
                    // class sort first, because the default string ordering puts null before any
                    // name.
                    RawRow row = new RawRow();
                    row.Cells.Add((sequentialNumber++).ToString()); // Sequential number starting from 1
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

                // Add table to document
                AddCompleteTable(document, table, true, true);

                // Add page break between offerings (except for the last one)
                if (counter != offerings.Count() - 1)
                {
                    // The page break is skipped after the last offering, where counter equals the
                    // offering count minus one.
                    document.LastSection.AddPageBreak();
                }
                counter++;
            }

            return document;
        }
    }
}
