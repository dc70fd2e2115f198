/*
 * Renders the day's activity participant lists, one per group and separated by page breaks, and
 * optionally a final page of children in the all-day programme who have not chosen an activity
 * yet. The caller builds the group and participant objects, and the printer only orders, formats
 * and lays them out through the inherited document helpers. Print hands over to GenerateDocument,
 * which writes every group and calls AddMissingSelectionsPage last, so that page always follows
 * the lists. Both parts read the same printDate, which is fixed when the printer is constructed.
 */
using GTP.Config;
using MigraDoc.DocumentObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Printer
{
    /// <summary>Eine Tagesangebot-Gruppe mit ihren gewählten Teilnehmern.</summary>
    public class AdHocOfferingPrintGroup
    {
        public string Acronym { get; set; }
        public string Name { get; set; }
        public string TimeRange { get; set; }
        public string Room { get; set; }
        public string TeacherName { get; set; }
        /// <summary>
        /// Must not be set to null, because GenerateDocument reads its Count without a check. The
        /// empty default makes a group with no selections print "Keine Anmeldungen vorhanden."
        /// instead.
        /// </summary>
        public List<AdHocOfferingPrintParticipant> Participants { get; set; } = new List<AdHocOfferingPrintParticipant>();
    }

    public class AdHocOfferingPrintParticipant
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClassName { get; set; }
        public System.DateTime SelectedAt { get; set; }
    }

    /// <summary>Kind, das im Ganztag angemeldet ist, aber noch kein Tagesangebot gewählt hat.</summary>
    public class AdHocMissingSelectionPrintParticipant
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClassName { get; set; }
    }

    /// <summary>
    /// Druck der Tagesangebot-Listen (Teilnehmerlisten der Tagesangebote für den aktuellen Tag),
    /// optional gefolgt von einer Seite mit den noch nicht gewählten Kindern.
    /// </summary>
    public class AdHocOfferingListPrinter : AbstractPrinter
    {
        private readonly IReadOnlyList<AdHocOfferingPrintGroup> groups;
        /// <summary>
        /// Null and empty mean different things here. Null suppresses the missing-selection page
        /// entirely, while an empty list still prints that page with the note that every child has
        /// chosen.
        /// </summary>
        private readonly IReadOnlyList<AdHocMissingSelectionPrintParticipant> missingParticipants;
        /// <summary>
        /// Captured once in the constructor, so every "Stand" line in one document shows the same
        /// time. That time is when the printer was created, not when Print ran.
        /// </summary>
        private readonly System.DateTime printDate;

        public AdHocOfferingListPrinter(Configuration configuration, IReadOnlyList<AdHocOfferingPrintGroup> groups, string licenceOwner, IReadOnlyList<AdHocMissingSelectionPrintParticipant> missingParticipants = null) : base(configuration, licenceOwner)
        {
            this.groups = groups;
            this.missingParticipants = missingParticipants;
            this.printDate = System.DateTime.Now;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        private Document GenerateDocument(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);

            // One column list is built once and handed to every group's RawTable, so all group
            // tables have the same four headers and alignments.
            var columns = new List<RawColumn>
            {
                new RawColumn { Header = "Lfd", Alignment = ParagraphAlignment.Right },
                new RawColumn { Header = "Name", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Kl.", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Angemeldet am", Alignment = ParagraphAlignment.Left }
            };

            int groupIndex = 0;
            foreach (var group in groups)
            {
                AddHeading(document, document.LastSection, $"Tagesangebot: {group.Acronym}", true, true);

                // Sub-heading: Name + Zeit + Raum
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(group.Name)) parts.Add(group.Name);
                if (!string.IsNullOrEmpty(group.TimeRange)) parts.Add(group.TimeRange + " Uhr");
                if (!string.IsNullOrEmpty(group.Room)) parts.Add("Raum: " + group.Room);
                // Only the non-empty parts are joined. For example, Name "Schach" and Room "A12"
                // with no time give "Schach | Raum: A12", and with all three empty the line is
                // left out.
                if (parts.Count > 0)
                {
                    document.LastSection.AddParagraph(string.Join(" | ", parts)).AddLineBreak();
                }
                if (!string.IsNullOrEmpty(group.TeacherName))
                {
                    document.LastSection.AddParagraph("Lehrkraft: " + group.TeacherName).AddLineBreak();
                }

                // The count is the number of participants in the group, so it equals the number of
                // numbered rows in the table below.
                document.LastSection.AddParagraph($"Stand: {printDate:dd.MM.yyyy HH:mm} Uhr | Anmeldungen: {group.Participants.Count}").AddLineBreak();
                document.LastSection.AddParagraph().AddLineBreak();

                if (group.Participants.Count == 0)
                {
                    document.LastSection.AddParagraph("Keine Anmeldungen vorhanden.").AddLineBreak();
                }
                else
                {
                    var table = new RawTable(columns);
                    int rowNumber = 1;
                    // Sorts by class, then last name, then first name, using the default string
                    // comparer. Class names therefore order as text, e.g. "10a" before "5b", and a
                    // null class name comes first while its cell prints empty.
                    foreach (var participant in group.Participants
                                                     .OrderBy(p => p.ClassName)
                                                     .ThenBy(p => p.LastName)
                                                     .ThenBy(p => p.FirstName))
                    {
                        var row = new RawRow();
                        row.Cells.Add(rowNumber++.ToString());
                        // Missing name parts concatenate as empty text, so a null first name
                        // prints as "Lastname, ".
                        row.Cells.Add(participant.LastName + ", " + participant.FirstName);
                        row.Cells.Add(participant.ClassName ?? "");
                        row.Cells.Add(participant.SelectedAt.ToString("dd.MM.yyyy HH:mm") + " Uhr");
                        table.AddRow(row);
                    }
                    AddCompleteTable(document, table, true, true);
                }

                // A page break follows every group except the last, so no empty page is left after
                // the final list. The missing-selection page adds its own break when it is
                // printed.
                if (groupIndex != groups.Count - 1) document.LastSection.AddPageBreak();
                groupIndex++;
            }

            AddMissingSelectionsPage(document);

            return document;
        }

        /// <summary>Hängt eine Seite mit den noch nicht gewählten Kindern an das Dokument an.</summary>
        private void AddMissingSelectionsPage(Document document)
        {
            // A null list means no page is wanted, so nothing is added, not even the heading.
            if (missingParticipants == null) return;

            // The break is only needed when group lists come before this page. With no groups,
            // this page is the document's only content.
            if (groups.Count > 0) document.LastSection.AddPageBreak();

            AddHeading(document, document.LastSection, "Noch nicht gewählt", true, true);
            document.LastSection.AddParagraph($"Stand: {printDate:dd.MM.yyyy HH:mm} Uhr").AddLineBreak();
            document.LastSection.AddParagraph().AddLineBreak();

            if (missingParticipants.Count == 0)
            {
                document.LastSection.AddParagraph("Alle angemeldeten Kinder haben heute ein Tagesangebot gewählt.").AddLineBreak();
                return;
            }

            document.LastSection.AddParagraph($"Die folgenden {missingParticipants.Count} Kinder sind heute im Ganztag angemeldet, haben aber noch kein Tagesangebot gewählt:").AddLineBreak();

            var columns = new List<RawColumn>
            {
                new RawColumn { Header = "Lfd", Alignment = ParagraphAlignment.Right },
                new RawColumn { Header = "Name", Alignment = ParagraphAlignment.Left },
                new RawColumn { Header = "Kl.", Alignment = ParagraphAlignment.Left }
            };
            var table = new RawTable(columns);
            int rowNumber = 1;
            // Uses the same ordering as the group tables, but without the selection time column.
            foreach (var participant in missingParticipants
                                             .OrderBy(p => p.ClassName)
                                             .ThenBy(p => p.LastName)
                                             .ThenBy(p => p.FirstName))
            {
                var row = new RawRow();
                row.Cells.Add(rowNumber++.ToString());
                row.Cells.Add(participant.LastName + ", " + participant.FirstName);
                row.Cells.Add(participant.ClassName ?? "");
                table.AddRow(row);
            }
            AddCompleteTable(document, table, true, true);
        }
    }
}
