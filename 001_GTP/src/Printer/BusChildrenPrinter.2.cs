/*
 * Prints a landscape overview of bus children, grouped by when they leave: after VGS, after two or
 * after three all-day offerings. The constructor keeps only bus children. CreateBusTable puts each
 * student into at most one of three slots, based on the types of their participations. AddTimeRow
 * renders each slot as one row whose five day cells all hold the same name list. Print draws that
 * table with AddCompleteTableWithLargerPadding, a local table routine that sizes columns to
 * content, stretches them to page width and alternates row shading through the rowIndex field.
 */
namespace GTP.Printer
{
    using MigraDoc.DocumentObjectModel;
    using MigraDoc.DocumentObjectModel.Tables;
    using System.Collections.Generic;
    using System.Linq;
    using GTP.Config;
    using GTP.Entities;
    using GTP.Types;

    public class BusChildrenPrinter : AbstractPrinter
    {
        private readonly List<Student> _students;
        /// <summary>
        /// Counts the body rows written so far; its parity picks the shading. It is an instance
        /// field shared by every AddRowWithLargerPadding call and starts at 0, so the first body
        /// row uses the odd-row colors.
        /// </summary>
        private int rowIndex;

        public BusChildrenPrinter(Configuration configuration, List<Student> students, string licenceOwner) : base(configuration, licenceOwner)
        {
            // Filtere nur Buskinder
            _students = students.Where(s => s.IsBusChild).ToList();
        }

        /// <summary>
        /// The orientation argument is not used; the document is prepared in landscape whatever the
        /// caller passes.
        /// </summary>
        public override Document Print(GTPOrientation orientation)
        {
            // Immer im Querformat drucken für bessere Darstellung
            Document document = PrepareDocument(GTPOrientation.LANDSCAPE);

            // Überschrift hinzufügen
            AddHeading(document, document.LastSection, "Buskinderübersicht", true, true);

            // Tabelle mit Buskindern erstellen und gruppieren
            RawTable busTable = CreateBusTable();

            // Tabelle zum Dokument hinzufügen mit größerem Padding
            AddCompleteTableWithLargerPadding(document, busTable, true, true);

            return document;
        }

        // Variante der Standardmethode mit größerem Padding
        private void AddCompleteTableWithLargerPadding(Document document, RawTable rawTable, bool fullWidth, bool firstTable)
        {
            // Heading
            if (!string.IsNullOrEmpty(rawTable.Heading))
            {
                AddHeading(document, document.LastSection, rawTable.Heading, firstTable, fullWidth);
            }

            // MigraDoc-Table
            Table t = AddTable(document);

            // RawColumns in MigraDoc-Table
            int numberOfColumns = rawTable.Columns.Count;
            double[] columnWidths = new double[numberOfColumns];

            // Each column gets its measured content width plus these 5 points, and the sums are
            // passed to Unit.FromPoint below.
            double padding = 5;
            double widthCells = 0;

            // calculate width of cells
            for (int i = 0; i < numberOfColumns; i++)
            {
                // RawTable measures the width using the header font and the cell font, so long
                // name lists widen the day columns.
                columnWidths[i] = rawTable.GetWidthOfColumn(i, _fontHeaderCells, _fontCells) + padding;
                widthCells += columnWidths[i];
            }

            // calculate width of page
            var pageWidth = GetPageWidth(document.LastSection);

            // difference between full page and calculated width of columns
            double differentialWidth = pageWidth - widthCells;

            // add the difference evenly
            if (fullWidth && differentialWidth > 0)
            {
                // Leftover width is split evenly: a 700 pt page with 6 columns summing to 460 pt
                // gives each column 40 pt more. A table wider than the page is left as is and
                // never shrunk.
                double proportionalExtraWidth = differentialWidth / numberOfColumns;

                for (int i = 0; i < numberOfColumns; i++)
                {
                    columnWidths[i] += proportionalExtraWidth;
                }
            }

            // add columns
            for (int i = 0; i < numberOfColumns; i++)
            {
                t.AddColumn(Unit.FromPoint(columnWidths[i])).Format.Alignment = rawTable.Columns[i].Alignment;
            }

            // Header
            AddRowWithLargerPadding(t, rawTable.Columns.Select(c => c.Header).ToArray(), true);

            // Rows
            for (int i = 0; i < rawTable.Rows.Count; i++)
            {
                // Each row's cell count must not exceed the column count, because
                // AddRowWithLargerPadding indexes row[i] directly.
                AddRowWithLargerPadding(t, rawTable.Rows[i].Cells.ToArray());
            }
        }

        // Hilfsmethode mit größerem Padding für Tabellenzeilen
        private void AddRowWithLargerPadding(Table table, string[] values, bool tableHeader = false)
        {
            Row row = table.AddRow();
            Font font = null;

            // Header rows get a bold font in the header colors, 8 pt vertical padding and
            // HeadingFormat, which makes MigraDoc repeat them at the top of each page the table
            // spans.
            if (tableHeader)
            {
                font = new Font(_fontHeaderCells.Name, _fontHeaderCells.Size) { Color = headerRowForegroundColor, Bold = true };
                row.HeadingFormat = true;
                row.Format.Font.Bold = true;
                row.Shading.Color = headerRowBackgroundColor;
                // Größeres Padding für Header-Zeile (vertikal)
                row.BottomPadding = Unit.FromPoint(8);
                row.TopPadding = Unit.FromPoint(8);
            }
            else
            {
                // Größeres Padding für normale Zeilen
                row.BottomPadding = Unit.FromPoint(6);
                row.TopPadding = Unit.FromPoint(6);
                
                // Even counts use the odd-row colors, so body rows 0, 2 and 4 get the oddRow
                // colors and rows 1, 3 and 5 the evenRow colors; the header never advances the
                // counter.
                if (rowIndex % 2 == 0)
                {
                    row.Shading.Color = oddRowBackgroundColor;
                    font = new Font(_fontCells.Name, _fontCells.Size) { Color = oddRowForegroundColor };
                }
                else
                {
                    row.Shading.Color = evenRowBackgroundColor;
                    font = new Font(_fontCells.Name, _fontCells.Size) { Color = evenRowForegroundColor };
                }

                rowIndex++;
            }

            // Werte einfügen
            for (int i = 0; i < values.Length; i++)
            {
                Font cellFont;
                // A bold copy is made instead of changing font, because that one font object is
                // shared by every cell of this row.
                if (i == 0 && !tableHeader)
                {
                    // Erste Spalte (Zeit) in fetter Schrift
                    cellFont = new Font(font.Name, font.Size) { Color = font.Color, Bold = true };
                }
                else
                {
                    cellFont = font;
                }

                // Each value becomes one paragraph in the cell at the same index. The explicit
                // font overrides the column's default format.
                Paragraph para = row[i].AddParagraph();
                para.AddFormattedText(values[i], cellFont);
            }
        }

        private RawTable CreateBusTable()
        {
            // There are six columns, the slot title and then one per weekday; AddTimeRow fills
            // them in that order.
            RawTable rawTable = new RawTable(new List<RawColumn>
            {
                new RawColumn
                {
                    Header = "Zeit",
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

            // Schüler nach VGS-Zeitfenster gruppieren
            var studentsEndingNach3Offerings = _students.Where(s => s.Participations.Any(p => p.Offering != null
                && p.Offering.OfferingType == OfferingType.AG) ).ToList(); // Nach der AG

            // Three overlapping lists are built from participation types: AG for the
            // three-offering slot, Lernzeit for two, and Ganztag for the VGS slot. A student with
            // no participation that has an offering also goes to the VGS slot. Null offerings are
            // skipped in every test.
            var studentsEndingNach2Offerings = _students.Where(s => s.Participations.Any(p => p.Offering != null
                && p.Offering.OfferingType == OfferingType.Lernzeit) ).ToList(); // Nach der Lernzeit

            var studentsEndingNach1Offering = _students.Where(s => s.Participations.Any(p => p.Offering != null
                && p.Offering.OfferingType == OfferingType.Ganztag)  // Nach der Lerngruppe
                || (!s.Participations.Any(p => p.Offering != null))).ToList(); // Keine Angebote, nach der Lerngruppe schicken

            // Entferne doppelte Einträge falls ein Schüler in mehreren Listen ist
            var studentsEndingNach2OfferingsExclusive = studentsEndingNach2Offerings.Except(studentsEndingNach3Offerings).ToList();
            // Except keeps the latest slot. A student with both Ganztag and AG participations is
            // dropped from the VGS and two-offering lists and appears only under three offerings.
            // All lists hold the same Student objects from _students, so Except matches them.
            var studentsEndingNach1OfferingExclusive = studentsEndingNach1Offering.Except(studentsEndingNach3Offerings).Except(studentsEndingNach2Offerings).ToList();

            // Zeilen nach Zeiten befüllen
            AddTimeRow(rawTable, "Nach VGS", studentsEndingNach1OfferingExclusive);
            AddTimeRow(rawTable, "Nach 2 GT-Angeboten", studentsEndingNach2OfferingsExclusive);
            AddTimeRow(rawTable, "Nach 3 GT-Angeboten", studentsEndingNach3Offerings);

            return rawTable;
        }

        /// <summary>
        /// Builds one table row: the slot title, plus the same newline-separated student list in
        /// all five day cells.
        /// </summary>
        private void AddTimeRow(RawTable rawTable, string timeTitle, List<Student> students)
        {
            // Schüler nach Klassen gruppieren und sortieren
            var groupedByClass = students
                .GroupBy(s => s.SchoolClass?.Name ?? "Unbekannte Klasse")
                .OrderBy(g => g.Key);

            // Classes are ordered by name as strings, so "10a" sorts before "5a". Students without
            // a class are grouped under "Unbekannte Klasse", but their own entry shows empty
            // parentheses.
            var classEntries = new List<string>();

            foreach (var classGroup in groupedByClass)
            {
                // Schüler in der Klasse alphabetisch nach Nachname sortieren
                var sortedStudentsInClass = classGroup
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .ToList();

                foreach (var student in sortedStudentsInClass)
                {
                    // Format: "Nachname, Vorname (Klasse)"
                    classEntries.Add($"{student.LastName}, {student.FirstName} ({student.SchoolClass?.Name})");
                }
            }

            // Alle Schülereinträge für alle Tage setzen
            string allStudents = students.Any() ? string.Join("\n", classEntries) : "";

            // Row
            RawRow row = new RawRow();

            // An empty student list gives an empty string in each day cell, so the row still
            // appears with only its title.
            row.Cells.Add(timeTitle);              // Zeit
            row.Cells.Add(allStudents);            // Montag - gleiche Schüler
            row.Cells.Add(allStudents);            // Dienstag - gleiche Schüler
            row.Cells.Add(allStudents);            // Mittwoch - gleiche Schüler
            row.Cells.Add(allStudents);            // Donnerstag - gleiche Schüler
            row.Cells.Add(allStudents);            // Freitag - gleiche Schüler

            rawTable.AddRow(row);
        }
    }
}
