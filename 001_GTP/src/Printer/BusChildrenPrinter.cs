/*
 * Builds a landscape weekly table of the children flagged as bus children, with one row per pickup
 * time and one column per weekday. The constructor keeps only those children. CreateBusTable sorts
 * each child into at most one of three rows by the offering types of their participations, and
 * AddTimeRow turns each group into a name list ordered by class, then by name.
 * AddCompleteTableWithLargerPadding then fits the columns to the page and writes every row through
 * AddRowWithLargerPadding, which stripes data rows using the shared rowIndex counter.
 */
using GTP.Entities;
using GTP.Types;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using System.Collections.Generic;
using System.Linq;
using Font = MigraDoc.DocumentObjectModel.Font;

namespace GTP.Printer
{
    public class BusChildrenPrinter : AbstractPrinter
    {
        /// <summary>
        /// Holds only children with IsBusChild set; every later filter works on this subset.
        /// </summary>
        private readonly List<Student> _students;
        /// <summary>
        /// Counts the data rows written so far so that AddRowWithLargerPadding can alternate row
        /// colours; header rows do not advance it.
        /// </summary>
        private int rowIndex = 0;

        public BusChildrenPrinter(GTP.Config.Configuration configuration, List<Student> students, string licenceOwner) : base(configuration, licenceOwner)
        {
            // Because the filter runs here, the table never sees other children, whatever list the
            // caller passes.
            _students = students.Where(s => s.IsBusChild).ToList();
        }

        public override Document Print(GTPOrientation orientation)
        {
            // The page is always landscape, because the orientation argument never reaches
            // PrepareDocument.
            var document = PrepareDocument(GTPOrientation.LANDSCAPE);
            AddHeading(document, document.LastSection, "Buskinderübersicht", firstHeading: true, fullWidth: true);
            var table = CreateBusTable();
            // fullWidth true spreads leftover page width over the columns; firstTable true is
            // forwarded as firstHeading whenever the raw table carries its own heading.
            AddCompleteTableWithLargerPadding(document, table, true, true);
            return document;
        }
        /// <summary>
        /// Lays out a whole table with more vertical padding per row: it measures each column,
        /// widens the columns evenly to fill the page if asked, and then writes the header row
        /// followed by the data rows.
        /// </summary>
        private void AddCompleteTableWithLargerPadding(Document document, RawTable rawTable, bool fullWidth, bool firstTable)
        {
            // AddHeading is called only for a non-empty RawTable.Heading.
            if (!string.IsNullOrEmpty(rawTable.Heading))
            {
                AddHeading(document, document.LastSection, rawTable.Heading, firstHeading: firstTable, fullWidth: fullWidth);
            }

            // Create table
            Table table = AddTable(document);

            int numberOfColumn = rawTable.Columns.Count;
            double[] flex = new double[numberOfColumn];

            double requiredWidth = 0;
            double cellPadding = 5;
            double availableWidth = GetPageWidth(document.LastSection);

            // Calculate required width for each column and sum up
            for (int i = 0; i < numberOfColumn; i++)
            {
                // Each column gets its measured content width, using the header font and the cell
                // font, plus 5 of padding.
                flex[i] = rawTable.GetWidthOfColumn(i, _fontHeaderCells, _fontCells) + cellPadding;
                requiredWidth += flex[i];
            }

            // Now meassure how much free place is left
            double remainingWidth = availableWidth - requiredWidth;
            // Example: a page width of 700 with six columns measured at 100 each gives 105 per
            // column and 630 in total, leaving 70, so each column grows by about 11.67 to about
            // 116.67. When the content is wider than the page, the remainder is negative and the
            // columns keep their measured widths without shrinking.
            if (fullWidth && remainingWidth > 0)
            {
                double extraWidth = remainingWidth / numberOfColumn;
                for (int i = 0; i < numberOfColumn; i++)
                {
                    flex[i] += extraWidth; // Increase each column's width by the same amount
                }
            }


            // Add columns to MigraDoc table
            for (int i = 0; i < numberOfColumn; i++)
            {
                var column = rawTable.Columns[i];
                // The RawColumn alignment becomes the paragraph alignment of the whole MigraDoc
                // column.
                table.AddColumn(flex[i]).Format.Alignment = column.Alignment;
            }


            AddRowWithLargerPadding(table, rawTable.Columns.Select(c => c.Header).ToArray(), true);

            for (int i = 0; i < rawTable.Rows.Count; i++)
            {
                AddRowWithLargerPadding(table, rawTable.Rows[i].Cells.ToArray());
            }
        }

        private void AddRowWithLargerPadding(Table table, string[] values, bool tableHeader = false)
        {
            Row row = table.AddRow();

            Font font = null;
            if (tableHeader)
            {
                font = new Font(_fontHeaderCells.Name, _fontHeaderCells.Size)
                {
                    Color = headerRowForegroundColor,
                    Bold = true
                };
                // HeadingFormat makes MigraDoc repeat this row at the top of every page the table
                // breaks onto.
                row.HeadingFormat = true;
                row.Format.Font.Bold = true;
                row.Shading.Color = headerRowBackgroundColor;
                row.BottomPadding = 8;
                row.TopPadding = 8;
            }
            else
            {
                row.BottomPadding = 6;
                row.TopPadding = 6;
                // Since rowIndex starts at 0, the first data row gets the odd-row colours, the
                // second the even-row colours, and so on.
                if (rowIndex % 2 == 0)
                {
                    row.Shading.Color = this.oddRowBackgroundColor;

                    font = new Font(_fontCells.Name, _fontCells.Size)
                    {
                        Color = this.oddRowForegroundColor,
                    };
                }
                else
                {
                    row.Shading.Color = this.evenRowBackgroundColor;
                    font = new Font(_fontCells.Name, _fontCells.Size)
                    {
                        Color = this.evenRowForegroundColor,
                    };
                }
                rowIndex++;
            }

            for (int i = 0; i < values.Length; i++)
            {
                Font columnFont;
                // In data rows the first cell, the pickup-time label, is bold. A new Font is built
                // so the shared row font stays unchanged for the other cells.
                if (i == 0 && !tableHeader)
                {
                    columnFont = new Font(font.Name, font.Size)
                    {
                        Color = font.Color,
                        Bold = true
                    };
                }
                else
                {
                    columnFont = font;
                }
                // One paragraph per cell. values must not have more entries than the table has
                // columns, or row[i] goes out of range.
                row[i].AddParagraph().AddFormattedText(values[i], columnFont); // Set the value into cell


            }

        }
        private RawTable CreateBusTable()
        {
            // Create RawTable structure based on the provided requirements

            var rows = new List<RawRow>(); // Collection of RawRow for table content

            // Six columns: the time label plus Monday to Friday, so AddTimeRow must add exactly
            // six cells.
            var rawTable = new RawTable(new List<RawColumn>
            {
                new RawColumn { Header = "Zeit", Alignment = ParagraphAlignment.Left},
                new RawColumn{ Header = "Montag",  Alignment = ParagraphAlignment.Left },
                new RawColumn{ Header = "Dienstag",  Alignment =  ParagraphAlignment.Left },
                new RawColumn{ Header = "Mittwoch",  Alignment = ParagraphAlignment.Left  },
                new RawColumn{ Header = "Donnerstag",  Alignment = ParagraphAlignment.Left },
                new RawColumn{ Header = "Freitag",  Alignment = ParagraphAlignment.Left }
            });

            // Extract bus child students for different schedules (3 GT, 2 GT, Other)
            var studentsWith3GTOfferings = _students.Where(s => s.Participations.Any(p => p.Offering != null && p.Offering.OfferingType == OfferingType.AG)).ToList();
            var studentsWith2GTOfferings = _students.Where(s => s.Participations.Any(p => p.Offering != null && p.Offering.OfferingType == OfferingType.LEARN_TIME)).ToList();
            // A child counts as other when any participation is a Betreuung (GROUP_UNTIL_13) offering or when no
            // participation has an offering at all. Participations with a null Offering are
            // ignored in every test. At this stage one child can still match several lists.
            var studentsWithOtherOfferings = _students.Where(s => s.Participations.Any(p => p.Offering != null && p.Offering.OfferingType == OfferingType.GROUP_UNTIL_13) || !s.Participations.Any(p => p.Offering != null)).ToList();

            // Filter out students who are already in 3GT offerings from the 2GT list
            var studentsWith2GTOfferingsNotAlreadyIn3GT = studentsWith2GTOfferings.Except(studentsWith3GTOfferings).ToList();

            // Further filter out students who are already in 3GT or 2GT offerings from the Other list
            var studentsWithOtherOfferingsNotAlreadyIn3GTOr2GT = studentsWithOtherOfferings
                .Except(studentsWith3GTOfferings)
                .Except(studentsWith2GTOfferings)
                .ToList();


            // Row for students in 'Other' offerings (placed at the top)
            AddTimeRow(rawTable, "Nach VGS", studentsWithOtherOfferingsNotAlreadyIn3GTOr2GT);

            // Row for students in 2GT offerings (Monday-Friday)
            AddTimeRow(rawTable, "Nach 2 GT-Angeboten", studentsWith2GTOfferingsNotAlreadyIn3GT);

            // Row for students in 3GT offerings (Monday-Friday)
            AddTimeRow(rawTable, "Nach 3 GT-Angeboten", studentsWith3GTOfferings);

            // The three rows are exclusive: AG (3 GT) wins over Lernzeit (2 GT), and 2 GT wins over
            // the other row. A child with AG and Lernzeit appears only under 3 GT, and one with
            // Betreuung and Lernzeit only under 2 GT. A child whose offerings all have other types matches no list and
            // is not printed.
            return rawTable;
        }

        /// <summary>
        /// Builds one table row: the time label followed by the same name list in all five weekday
        /// columns.
        /// </summary>
        private void AddTimeRow(RawTable rawTable, string timeTitle, List<Student> students)
        {
            // Children without a class are grouped under the key Unbekannte Klasse, and that key
            // decides where they sort. Keys compare as text, so class 10a comes before 5b.
            var sortedGroupings = students
                .GroupBy(s => s.SchoolClass?.Name ?? "Unbekannte Klasse")
                .OrderBy(g => g.Key)
                .ToList();

            var studentNames = new List<string>();

            foreach (var group in sortedGroupings)
            {
                // Inside each class, children are ordered by last name, then by first name.
                var orderedStudents = group
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .ToList();

                foreach (var student in orderedStudents)
                {
                    studentNames.Add($"{student.LastName}, {student.FirstName} ({student.SchoolClass?.Name})");
                }
            }

            // Names are joined with line feeds; no children gives an empty cell.
            string studentNamesString = students.Any() ? string.Join("\n", studentNames) : "";

            var timeRow = new RawRow();
            // The name list does not vary by weekday; the same string fills Monday to Friday.
            timeRow.Cells.Add(timeTitle);
            timeRow.Cells.Add(studentNamesString);
            timeRow.Cells.Add(studentNamesString);
            timeRow.Cells.Add(studentNamesString);
            timeRow.Cells.Add(studentNamesString);
            timeRow.Cells.Add(studentNamesString);
            rawTable.AddRow(timeRow);

        }




    }
}
