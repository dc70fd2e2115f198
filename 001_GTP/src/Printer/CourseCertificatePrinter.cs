/*
 * Prints a participation certificate for one child over a date range. It contains a sentence
 * naming the child, the class and the period, then a table with one row per course taken from the
 * course record, an italic note that no grades are given, and two signature lines. The course list
 * is sorted by name once in the constructor, and Print only reads the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using Font = MigraDoc.DocumentObjectModel.Font;

namespace GTP.Printer
{
    /// <summary>
    /// Kursdaten einer Teilnahmebescheinigung.
    /// Noten gibt es im Ganztag NIE — ausgewiesen wird daher ausschließlich die
    /// Kursdokumentation: Teilnahme (regelmäßig / unregelmäßig / selten) und
    /// Mitarbeit (sehr engagiert / engagiert / zurückhaltend).
    /// </summary>
    public class CourseCertificateCourseLine
    {
        public string CourseName { get; set; }
        public string TeacherName { get; set; }
        /// <summary>
        /// Number of course record entries, printed as a plain integer in a right-aligned column.
        /// </summary>
        public int EntryCount { get; set; }
        /// <summary>
        /// Printed exactly as given; the note under the table names the expected wording, but
        /// nothing here checks it.
        /// </summary>
        public string ParticipationLabel { get; set; }
        public string EngagementLabel { get; set; }
    }

    /// <summary>
    /// Teilnahmebescheinigung über die Angebote des Ganztags für einen Zeitraum.
    /// Keine Noten — nur Teilnahme und Mitarbeit, je Angebot.
    /// </summary>
    public class CourseCertificatePrinter : AbstractPrinter
    {
        private readonly string studentName;
        private readonly string schoolClassName;
        private readonly DateTime periodFrom;
        private readonly DateTime periodTo;
        private readonly List<CourseCertificateCourseLine> courses;

        public CourseCertificatePrinter(
            GTP.Config.Configuration configuration,
            string studentName,
            string schoolClassName,
            DateTime periodFrom,
            DateTime periodTo,
            IEnumerable<CourseCertificateCourseLine> courses,
            string licenceOwner)
            : base(configuration, licenceOwner)
        {
            this.studentName = studentName;
            this.schoolClassName = schoolClassName;
            this.periodFrom = periodFrom;
            this.periodTo = periodTo;
            // Sorting happens once, here. OrderBy keeps courses with equal names in their given
            // order and puts null names first.
            this.courses = courses.OrderBy(c => c.CourseName).ToList();
        }

        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            var section = document.LastSection;
            AddHeading(document, section, "Teilnahmebescheinigung", firstHeading: true, fullWidth: true);

            var paragraph = section.AddParagraph();
            paragraph.Format.SpaceBefore = Unit.FromPoint(8);
            paragraph.Format.SpaceAfter = Unit.FromPoint(12);
            paragraph.AddFormattedText(studentName, new Font(_fontCells.Name, _fontCells.Size) { Bold = true });
            // A blank or whitespace class name leaves out the class in parentheses instead of
            // printing an empty one.
            if (!string.IsNullOrWhiteSpace(schoolClassName))
            {
                paragraph.AddText(" (Klasse " + schoolClassName + ")");
            }
            // Both dates print as two-digit day, two-digit month and four-digit year separated by
            // dots; the time of day is not shown.
            paragraph.AddText(" hat im Zeitraum vom " +
                              $"{periodFrom:dd.MM.yyyy} bis zum {periodTo:dd.MM.yyyy} " +
                              "an den folgenden Angeboten des Ganztags teilgenommen:");

            // With no courses, a hint replaces the table entirely, and the sentence above it still
            // ends with a colon.
            if (courses.Count == 0)
            {
                AddHint(document,
                    "Für den gewählten Zeitraum liegen keine Kursdokumentations-Einträge vor.");
            }
            else
            {
                var table = new RawTable(new List<RawColumn>
                {
                    new RawColumn { Header = "Angebot", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Leitung", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Einträge", Alignment = ParagraphAlignment.Right },
                    new RawColumn { Header = "Teilnahme", Alignment = ParagraphAlignment.Left },
                    new RawColumn { Header = "Mitarbeit", Alignment = ParagraphAlignment.Left }
                });
                foreach (var course in courses)
                {
                    var row = new RawRow();
                    // Null strings become empty cells, so every row has exactly five cells to
                    // match the five columns.
                    row.Cells.Add(course.CourseName ?? "");
                    row.Cells.Add(course.TeacherName ?? "");
                    row.Cells.Add(course.EntryCount.ToString());
                    row.Cells.Add(course.ParticipationLabel ?? "");
                    row.Cells.Add(course.EngagementLabel ?? "");
                    table.AddRow(row);
                }
                AddCompleteTable(document, table, true, true);
            }

            AddBlankLine(document, 1);
            // The italic note uses a new Font that copies the name and size of the cell font, so
            // _fontCells itself is not altered.
            var notePar = section.AddParagraph();
            notePar.Format.SpaceAfter = Unit.FromPoint(24);
            notePar.AddFormattedText(
                "Die Einschätzungen beschreiben Teilnahme (regelmäßig / unregelmäßig / selten) und Mitarbeit "
                + "(sehr engagiert / engagiert / zurückhaltend). Der Ganztag vergibt keine Noten.",
                new Font(_fontCells.Name, _fontCells.Size) { Italic = true });

            var signature = section.AddParagraph();
            signature.Format.SpaceBefore = Unit.FromPoint(36);
            // Only the spaces place the captions Ort, Datum and Ganztagsleitung under their
            // blanks, so how well they line up depends on the font's character widths.
            signature.AddFormattedText("____________________________          ____________________________", _fontCells);
            section.AddParagraph().AddFormattedText("Ort, Datum                                              Ganztagsleitung", _fontCells);

            return document;
        }
    }
}
