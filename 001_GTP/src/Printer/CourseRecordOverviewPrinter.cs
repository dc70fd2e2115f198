/*
 * Lists every participant of one offering with their latest participation and engagement
 * assessments and their last observation. The constructor sorts the rows by last name, then first
 * name, and Print numbers them in that order. They are written as one table headed with the
 * offering title, with the subtitle passed along, and a legend line follows the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDoc.DocumentObjectModel;

namespace GTP.Printer
{
    /// <summary>
    /// Eine Zeile der Kursleistungsübersicht.
    /// LastParticipationLabel / LastEngagementLabel enthalten Klartext-Wertungen —
    /// Noten gibt es im Ganztag NIE.
    /// </summary>
    public class CourseRecordOverviewRow
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string SchoolClass { get; set; }
        public int EntryCount { get; set; }
        public string LastParticipationLabel { get; set; }
        public string LastEngagementLabel { get; set; }
        /// <summary>
        /// Free text; at most its first 120 characters, joined into one line, reach the printout.
        /// </summary>
        public string LastNote { get; set; }
    }

    /// <summary>
    /// Kursleistungsübersicht: alle Kursteilnehmenden des Angebots mit der
    /// zuletzt eingeschätzten Teilnahme/Mitarbeit. Sortierung Nachname, Vorname.
    /// Nummerierte Spalte.
    /// </summary>
    public class CourseRecordOverviewPrinter : AbstractPrinter
    {
        private readonly string offeringTitle;
        private readonly string subtitle;
        private readonly List<CourseRecordOverviewRow> rows;

        public CourseRecordOverviewPrinter(
            GTP.Config.Configuration configuration,
            string offeringTitle,
            string subtitle,
            IEnumerable<CourseRecordOverviewRow> rows,
            string licenceOwner)
            : base(configuration, licenceOwner)
        {
            this.offeringTitle = offeringTitle;
            this.subtitle = subtitle;
            // This sort fixes the numbering: Nr. follows last name, then first name, with null
            // names first.
            this.rows = rows.OrderBy(r => r.LastName).ThenBy(r => r.FirstName).ToList();
        }

        public override Document Print(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);

            var rawTable = new RawTable(new List<RawColumn>
            {
                new RawColumn { Header = "Nr.", Alignment = ParagraphAlignment.Right },
                new RawColumn { Header = "Nachname", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Vorname", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Kl.", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Einträge", Alignment = ParagraphAlignment.Right },
                new RawColumn { Header = "Teilnahme (zuletzt)", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Mitarbeit (zuletzt)", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Letzte Beobachtung", Alignment = ParagraphAlignment.Left }
            }, "Kursleistungsübersicht – " + offeringTitle);

            // Numbering starts at 1 and counts printed rows, so it shows a position in the sorted
            // list, not an identifier.
            int nr = 1;
            foreach (var row in rows)
            {
                var rawRow = new RawRow();
                rawRow.Cells.Add(nr.ToString());
                rawRow.Cells.Add(row.LastName ?? "");
                rawRow.Cells.Add(row.FirstName ?? "");
                rawRow.Cells.Add(row.SchoolClass ?? "");
                rawRow.Cells.Add(row.EntryCount.ToString());
                rawRow.Cells.Add(row.LastParticipationLabel ?? "");
                rawRow.Cells.Add(row.LastEngagementLabel ?? "");
                // Long notes are cut to 120 characters so that one remark cannot stretch a row
                // over many lines.
                rawRow.Cells.Add(Shorten(row.LastNote, 120));
                rawTable.AddRow(rawRow);
                nr++;
            }

            // subtitle goes to AddCompleteTable, while the heading was already given to the
            // RawTable constructor.
            AddCompleteTable(document, rawTable, true, true, subtitle);
            AddBlankLine(document, 1);
            // The legend follows the table after one blank line.
            AddSubHeading(document,
                "Teilnahme / Mitarbeit: zuletzt eingeschätzte Wertung im Klartext  |  "
                + "keine Angabe = nicht eingeschätzt", true);

            return document;
        }

        /// <summary>
        /// Turns a note into one line of at most maxLength characters. Null or whitespace gives an
        /// empty string, CRLF and LF become spaces, and the ends are trimmed. Example: a
        /// 150-character note with maxLength 120 becomes its first 119 characters plus the
        /// ellipsis, 120 in total, while a 120-character note is returned unchanged. maxLength must
        /// be at least 1 for Substring to succeed.
        /// </summary>
        private static string Shorten(string text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            text = text.Replace("\r\n", " ").Replace('\n', ' ').Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength - 1) + "…";
        }
    }
}
