/*
 * Renders the attendance list for the current day: a heading with the weekday, an optional line of
 * totals, then one table per class separated by page breaks. The totals arrive ready-made in
 * AttendancePrintSummary and are printed as given. The per-class count of unrecorded children is
 * computed here from the rows. Rows come in already formatted as strings, and the printer only
 * sorts them, adds units and joins the recorder with the time the status was recorded.
 */
using GTP.Config;
using MigraDoc.DocumentObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Printer
{
    /// <summary>Aggregierte Kennzahlen für den Druckkopf der Anwesenheitsliste.</summary>
    public class AttendancePrintSummary
    {
        public int Total { get; set; }
        public int Present { get; set; }
        public int Absent { get; set; }
        public int PickedUp { get; set; }
        public int Unrecorded { get; set; }
    }

    /// <summary>Eine Zeile der Anwesenheitsliste.</summary>
    public class AttendanceChildPrintRow
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>Symbol/Text des Status (z. B. "✓ Anwesend"). Null/leer, wenn noch nicht bestätigt.</summary>
        public string StatusLabel { get; set; }
        public string EventTime { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// An empty RecordedBy counts the child as unrecorded in the per-class line. It also hides
        /// RecordedAtLabel in the printed row.
        /// </summary>
        public string RecordedBy { get; set; }
        public string RecordedAtLabel { get; set; }
    }

    public class AttendanceClassPrintGroup
    {
        public string ClassName { get; set; }
        public List<AttendanceChildPrintRow> Children { get; set; } = new List<AttendanceChildPrintRow>();
    }

    /// <summary>Druck der "Kids im Ganztag"-Anwesenheitsliste: alle erfassten Klassen mit ihren Kindern.</summary>
    public class AttendanceListPrinter : AbstractPrinter
    {
        private readonly IReadOnlyList<AttendanceClassPrintGroup> groups;
        private readonly AttendancePrintSummary summary;
        /// <summary>
        /// Fixed at construction and used for both the weekday heading and the "Stand" line, so
        /// both show the same moment.
        /// </summary>
        private readonly System.DateTime printDate;

        public AttendanceListPrinter(Configuration configuration, IReadOnlyList<AttendanceClassPrintGroup> groups, AttendancePrintSummary summary, string licenceOwner) : base(configuration, licenceOwner)
        {
            this.groups = groups;
            this.summary = summary;
            this.printDate = System.DateTime.Now;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        private Document GenerateDocument(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);

            // The dddd specifier prints the full weekday name of the current culture.
            AddHeading(document, document.LastSection, $"Anwesenheitsliste - {printDate:dddd, dd.MM.yyyy}", true, true);

            // With no summary, the totals line is simply omitted and the rest of the list is
            // unaffected.
            if (summary != null)
            {
                document.LastSection.AddParagraph(
                    $"{summary.Total} Kinder | {summary.Present} anwesend | {summary.Absent} abwesend | {summary.PickedUp} abgeholt | {summary.Unrecorded} nicht erfasst").AddLineBreak();
            }

            document.LastSection.AddParagraph($"Stand: {printDate:dd.MM.yyyy HH:mm} Uhr").AddLineBreak();
            document.LastSection.AddParagraph().AddLineBreak();

            // With no classes, the document ends after the heading and totals with a short note,
            // and no table columns are built.
            if (groups.Count == 0)
            {
                document.LastSection.AddParagraph("Keine Kinder in der aktuellen Auswahl.").AddLineBreak();
                return document;
            }

            var columns = new List<RawColumn>
            {
                new RawColumn { Header = "Lfd", Alignment = ParagraphAlignment.Right },
                new RawColumn { Header = "Name", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Status", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Uhrzeit", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Grund", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Erfasst von", Alignment = ParagraphAlignment.Left }
            };

            int groupIndex = 0;
            foreach (var group in groups)
            {
                AddHeading(document, document.LastSection, $"Klasse: {group.ClassName}", true, true);

                // Counts rows without a recorder, independently of summary.Unrecorded. For
                // example, three children of whom one has an empty RecordedBy print "3 Kinder,
                // davon 1 ohne erfassten Status".
                int unrecordedInClass = group.Children.Count(c => string.IsNullOrEmpty(c.RecordedBy));
                document.LastSection.AddParagraph($"{group.Children.Count} Kinder, davon {unrecordedInClass} ohne erfassten Status").AddLineBreak();
                document.LastSection.AddParagraph().AddLineBreak();

                var table = new RawTable(columns);
                int rowNumber = 1;
                // The class is fixed within a group, so rows sort only by last name and then first
                // name.
                foreach (var child in group.Children.OrderBy(c => c.LastName).ThenBy(c => c.FirstName))
                {
                    var row = new RawRow();
                    row.Cells.Add(rowNumber++.ToString());
                    row.Cells.Add(child.LastName + ", " + child.FirstName);
                    row.Cells.Add(child.StatusLabel ?? "");
                    // A time such as "08:15" becomes "08:15 Uhr". An empty or null time leaves the
                    // cell blank instead of printing a bare "Uhr".
                    row.Cells.Add(string.IsNullOrEmpty(child.EventTime) ? "" : child.EventTime + " Uhr");
                    row.Cells.Add(child.Reason ?? "");
                    // Recorder and label combine as "Name (08:15)", and with no label only the
                    // recorder prints. With no recorder the cell stays empty, even if a label
                    // exists.
                    row.Cells.Add(string.IsNullOrEmpty(child.RecordedBy) ? "" : child.RecordedBy + (string.IsNullOrEmpty(child.RecordedAtLabel) ? "" : " (" + child.RecordedAtLabel + ")"));
                    table.AddRow(row);
                }
                AddCompleteTable(document, table, true, true);

                // The page break goes only between classes, so the last class does not leave an
                // empty trailing page.
                if (groupIndex != groups.Count - 1) document.LastSection.AddPageBreak();
                groupIndex++;
            }

            return document;
        }
    }
}
