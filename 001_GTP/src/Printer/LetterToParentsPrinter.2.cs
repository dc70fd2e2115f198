/*
 * Builds one parent letter per student into a single MigraDoc document. Each letter holds a
 * heading with placeholders filled in, today's date, the body text, the student's weekday
 * offerings and a closing text. The heading, body and closing pass through a small inline markup
 * handler that knows only `**bold**` and `*italic*`. The offerings appear as a table or as a
 * per-day list, chosen by `UseTableFormatInLetter`. Letters are separated by page breaks, and
 * every part is added to `document.LastSection`, so the order of calls in `Print` is the order on
 * the page.
 */
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GTP.Printer
{
    public class LetterToParentsPrinter : AbstractPrinter
    {
        /// <summary>
        /// Print calls `Count()` and `ElementAt(i)` on this sequence in each pass of its loop, so a
        /// sequence that is not a list is walked again each time.
        /// </summary>
        private IEnumerable<Student> students;
        private string letterHeading;
        private string letterText;
        private string letterEnding;
        private Configuration configuration;
        
        public LetterToParentsPrinter(Configuration configuration, IEnumerable<Student> students, string licenceOwner) : base(configuration, licenceOwner)
        {
            this.configuration = configuration;
            this.students = students;
            // The three texts are read once here; font names, sizes and display switches are read
            // from `configuration` each time a letter is built.
            this.letterHeading = configuration.LetterToParentsHeading;
            this.letterText = configuration.LetterToParentsText;
            this.letterEnding = configuration.LetterToParentsEnding;
        }

        /// <summary>
        /// Builds each letter in this order: heading, right-aligned date, one blank line, body, two
        /// blank lines, offerings, two blank lines, closing text. An empty student sequence returns
        /// the prepared document with no letter in it.
        /// </summary>
        public override Document Print(GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);
            
            // `i` is kept as a position so that the page-break check further down can tell the
            // last student from the rest.
            for (int i = 0; i < students.Count(); i++)
            {
                Student student = students.ElementAt(i);
                
                // AddCustomHeading also adds one blank line after the heading, so the date sits
                // one line below it.
                AddCustomHeading(document, document.LastSection, ReplacePlaceholder(letterHeading, student));
                
                // Datum direkt rechts darunter
                Paragraph dateParagraph = document.LastSection.AddParagraph();
                dateParagraph.Format.Alignment = ParagraphAlignment.Right;
                dateParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                dateParagraph.Format.Font.Size = configuration.LetterToParentsContentFontSize;
                // Uses the local clock at print time, formatted as two-digit day, two-digit month
                // and four-digit year, separated by dots.
                dateParagraph.AddText(DateTime.Now.ToString("dd.MM.yyyy"));
                
                AddBlankLine(document, 1);
                
                AddMarkdownParagraph(document, ReplacePlaceholder(letterText, student), configuration.LetterToParentsContentFontSize);
                
                // Abstand nach Schreibtext
                AddBlankLine(document, 2);
                
                // Wochenangebote nach Formatauswahl
                if (configuration.UseTableFormatInLetter)
                {
                    // Both branches write the same italic notice when the student has no offering
                    // on any weekday.
                    AddWeeklyOfferingsTable(document, student);
                }
                else
                {
                    AddWeeklyOfferingsList(document, student);
                }
                
                // Abstand vor Schlusstext
                AddBlankLine(document, 2);
                
                // Schlusstext
                AddMarkdownParagraph(document, ReplacePlaceholder(letterEnding, student), configuration.LetterToParentsClosingFontSize);
                
                // Seitenumbruch zwischen Schülern (außer beim letzten)
                if (i < students.Count() - 1)
                {
                    // Skipped after the last student, so the document does not end with an empty
                    // page.
                    document.LastSection.AddPageBreak();
                }
            }
            
            return document;
        }

        /// <summary>
        /// Lays the weekdays out side by side, one column per weekday that has at least one
        /// offering. Below a header row, row n holds each day's nth offering. Days are dropped when
        /// their sequence is null or empty, so the table can have one to five columns.
        /// </summary>
        private void AddWeeklyOfferingsTable(Document document, Student student)
        {
            var days = new List<(string Day, IEnumerable<Offering> Offerings)>
            {
                ("MONTAG", student.OfferingsMonday),
                ("DIENSTAG", student.OfferingsTuesday),
                ("MITTWOCH", student.OfferingsWednesday),
                ("DONNERSTAG", student.OfferingsThursday),
                ("FREITAG", student.OfferingsFriday)
            }.Where(day => day.Offerings?.Any() == true).ToList();

            // With no weekday left there are no columns to build, so an italic notice replaces the
            // table.
            if (!days.Any())
            {
                Paragraph paragraph = document.LastSection.AddParagraph("Keine Ganztagsangebote gebucht.");
                paragraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                paragraph.Format.Font.Size = configuration.LetterToParentsContentFontSize;
                paragraph.Format.Font.Italic = true;
                return;
            }

            // Tabelle erstellen
            var table = document.LastSection.AddTable();
            table.Style = "Table";
            table.Borders.Width = 0.5;
            table.Borders.Color = Colors.Black;

            // Spalten hinzufügen (Breite abhängig von der Anzahl der Tage)
            double columnWidth = 17.0 / days.Count; // Insgesamt nur 17cm für die Tage, nicht die gesamte Seite
            // `days.Count` is at least 1 here because of the early return above, so the division
            // cannot be by zero. Example: three days give 17 / 3 ≈ 5.67 cm per column.
            for (int i = 0; i < days.Count; i++)
            {
                table.AddColumn(Unit.FromCentimeter(columnWidth));
            }

            // Kopfzeile hinzufügen
            Row headerRow = table.AddRow();
            // Marks the row as a heading row, which MigraDoc repeats at the top of each page if
            // the table breaks across pages.
            headerRow.HeadingFormat = true;
            headerRow.Height = Unit.FromCentimeter(0.8);

            for (int i = 0; i < days.Count; i++)
            {
                Cell cell = headerRow.Cells[i];
                Paragraph paragraph = cell.AddParagraph(days[i].Day);
                paragraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                paragraph.Format.Font.Size = configuration.LetterToParentsContentFontSize;
                paragraph.Format.Font.Bold = true;
                paragraph.Format.Alignment = ParagraphAlignment.Center;
                cell.Shading.Color = Colors.Transparent;
                cell.VerticalAlignment = VerticalAlignment.Center;
                cell.Borders.Width = 0.5;
            }

            // Maximale Anzahl Angebote pro Tag ermitteln
            int maxOfferings = days.Max(day => day.Offerings?.Count() ?? 0);

            // Datenzeilen hinzufügen
            for (int row = 0; row < maxOfferings; row++)
            {
                // One data row per offering index, up to the busiest day. Example: Monday with 2
                // offerings and Wednesday with 3 give 3 rows, and Monday's third cell stays empty.
                Row dataRow = table.AddRow();
                dataRow.Height = Unit.FromCentimeter(1.2); // Feste Mindesthöhe

                for (int col = 0; col < days.Count; col++)
                {
                    Cell cell = dataRow.Cells[col];
                    // Materialised again for every cell so that the offering at index `row` can be
                    // read; a null sequence counts as empty.
                    var offerings = days[col].Offerings?.ToList() ?? new List<Offering>();
                    
                    // Cells past the end of a shorter day get no text, but still get the shading,
                    // alignment and border below.
                    if (row < offerings.Count)
                    {
                        var offering = offerings[row];
                        // Falls back to the acronym when the name is null or empty.
                        string displayText = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;
                        
                        // Angebotsname hinzufügen
                        Paragraph offeringParagraph = cell.AddParagraph(displayText);
                        offeringParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                        offeringParagraph.Format.Font.Size = configuration.LetterToParentsContentFontSize;
                        offeringParagraph.Format.Font.Bold = false;
                        offeringParagraph.Format.Alignment = ParagraphAlignment.Left;
                        
                        // Uhrzeit hinzufügen (falls aktiviert)
                        if (configuration.ShowOfferingTimes && configuration.OfferingTimes.ContainsKey(offering.OfferingType))
                        {
                            // A time is shown only when the feature is on and the offering's type
                            // has an entry in `OfferingTimes`. A null `TimeRange` still adds an
                            // empty paragraph.
                            var times = configuration.OfferingTimes[offering.OfferingType];
                            Paragraph timeParagraph = cell.AddParagraph(times.TimeRange ?? "");
                            timeParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                            // One point smaller than the content text but never below 8. Example:
                            // size 11 gives 10, while size 8 stays 8.
                            timeParagraph.Format.Font.Size = Math.Max(8, configuration.LetterToParentsContentFontSize - 1);
                            timeParagraph.Format.Font.Bold = false;
                            timeParagraph.Format.Font.Color = Colors.DarkBlue;
                            timeParagraph.Format.Alignment = ParagraphAlignment.Left;
                        }
                        
                        // Raum hinzufügen (falls aktiviert und vorhanden)
                        if (configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
                        {
                            Paragraph roomParagraph = cell.AddParagraph($"({offering.Room})");
                            roomParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                            roomParagraph.Format.Font.Size = Math.Max(8, configuration.LetterToParentsContentFontSize - 1);
                            roomParagraph.Format.Font.Bold = false;
                            roomParagraph.Format.Font.Color = Colors.Gray;
                            roomParagraph.Format.Alignment = ParagraphAlignment.Left;
                        }
                    }
                    
                    // Applied to every cell, filled or empty, so the grid lines stay complete
                    // across uneven days.
                    cell.Shading.Color = Colors.Transparent;
                    cell.VerticalAlignment = VerticalAlignment.Top;
                    cell.Borders.Width = 0.5;
                }
            }
        }

        /// <summary>
        /// Writes the offerings day by day, as a bold weekday line followed by one line per
        /// offering. It filters out empty days the same way the table does, but uses mixed-case day
        /// names instead of capitals.
        /// </summary>
        private void AddWeeklyOfferingsList(Document document, Student student)
        {
            var days = new List<(string Day, IEnumerable<Offering> Offerings)>
            {
                ("Montag", student.OfferingsMonday),
                ("Dienstag", student.OfferingsTuesday),
                ("Mittwoch", student.OfferingsWednesday),
                ("Donnerstag", student.OfferingsThursday),
                ("Freitag", student.OfferingsFriday)
            }.Where(day => day.Offerings?.Any() == true).ToList();

            if (!days.Any())
            {
                Paragraph paragraph = document.LastSection.AddParagraph("Keine Ganztagsangebote gebucht.");
                paragraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                paragraph.Format.Font.Size = configuration.LetterToParentsContentFontSize;
                paragraph.Format.Font.Italic = true;
                return;
            }

            // Original-Format mit Listen
            for (int i = 0; i < days.Count; i++)
            {
                var day = days[i];
                // The null-forgiving operator holds because the filter above keeps only days whose
                // offerings are non-null and non-empty.
                AddWeekdaySection(document, day.Day, day.Offerings!);
                // Blank lines go only between days, not after the last one, so the spacing before
                // the closing text is the two lines added in Print.
                if (i < days.Count - 1)
                {
                    AddBlankLine(document, 1);
                }
            }
        }

        /// <summary>
        /// Produces one line per offering, as the name (or the acronym when the name is empty),
        /// followed by ` (room)` when a room is set. Example: name "Chor" and room "A1" give "Chor
        /// (A1)".
        /// </summary>
        private string ToDetailString(IEnumerable<Offering> offerings)
        {
            return string.Join("\n", offerings.Select(o => $"{(string.IsNullOrEmpty(o.Name) ? o.Acronym : o.Name)}{(string.IsNullOrEmpty(o.Room) ? "" : " (" + o.Room + ")")}"));
        }

        private string ReplacePlaceholder(string text, Student student)
        {
            // Replaces every occurrence of each placeholder, applying first name, then last name,
            // then class name, each to the result of the previous call.
            return text.Replace(Consts.PLACEHOLDER_FIRSTNAME, student.FirstName)
                       .Replace(Consts.PLACEHOLDER_LASTNAME, student.LastName)
                       .Replace(Consts.PLACEHOLDER_SCHOOLCLASS, student.SchoolClass.Name);
        }

        /// <summary>
        /// Centres the heading and renders it with `defaultBold` set, so unmarked text comes out
        /// bold at the heading font size. One blank line follows it.
        /// </summary>
        private void AddCustomHeading(Document document, Section section, string headingText)
        {
            Paragraph headingParagraph = section.AddParagraph();
            headingParagraph.Format.Alignment = ParagraphAlignment.Center;

            ProcessMarkdownLine(headingParagraph, headingText, configuration.LetterToParentsHeadingFontSize, true);

            AddBlankLine(document, 1);
        }

        private void AddWeekdaySection(Document document, string weekday, IEnumerable<Offering> offerings)
        {
            // Wochentag als Überschrift
            Paragraph weekdayParagraph = document.LastSection.AddParagraph();
            // The weekday is a single bold run at the content size and font family.
            Font weekdayFont = new Font(configuration.LetterToParentsFontFamily, configuration.LetterToParentsContentFontSize) { Bold = true };
            weekdayParagraph.AddFormattedText(weekday, weekdayFont);
            
            // Jedes Angebot einzeln auflisten (keine Aufzählungszeichen, da diese hier stören würden)
            foreach (var offering in offerings)
            {
                Paragraph offeringParagraph = document.LastSection.AddParagraph();
                // Builds one text line per offering. Example: "Chor (13:30-15:00) - A12" when both
                // the time and the room switches apply; either suffix is left out when its
                // condition fails.
                var displayName = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;
                
                // Uhrzeit hinzufügen (falls aktiviert)
                if (configuration.ShowOfferingTimes && configuration.OfferingTimes.ContainsKey(offering.OfferingType))
                {
                    var times = configuration.OfferingTimes[offering.OfferingType];
                    // Unlike the table, this adds the parentheses even when `TimeRange` is null,
                    // which gives " ()".
                    displayName += $" ({times.TimeRange})";
                }
                
                // Raum hinzufügen (falls aktiviert und vorhanden)
                if (configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
                {
                    displayName += $" - {offering.Room}";
                }
                
                offeringParagraph.AddText(displayName);
                offeringParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                offeringParagraph.Format.Font.Size = configuration.LetterToParentsContentFontSize;
            }
        }

        /// <summary>
        /// Turns each line of `text` into its own paragraph, with the markup applied. A null or
        /// empty text adds nothing.
        /// </summary>
        private void AddMarkdownParagraph(Document document, string text, int fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return;

            // "\r\n" comes first, so a Windows line break counts as one break and not two. Empty
            // lines are kept, as in "A\n\nB", which gives three paragraphs.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                Paragraph paragraph = document.LastSection.AddParagraph();
                // An empty line still leaves its empty paragraph, which keeps blank lines from the
                // configured text in the letter.
                if (!string.IsNullOrEmpty(line))
                {
                    ProcessMarkdownLine(paragraph, line, fontSize);
                }
            }
        }

        /// <summary>
        /// Splits the line into formatted runs. Marked parts become bold or italic, and everything
        /// between them uses `defaultBold`. Example: "Bitte **bis Freitag** abgeben" gives "Bitte "
        /// in normal weight, "bis Freitag" in bold and " abgeben" in normal weight.
        /// </summary>
        private void ProcessMarkdownLine(Paragraph paragraph, string line, int fontSize, bool defaultBold = false)
        {
            // Einfache Markdown-Verarbeitung für fett und kursiv
            var pattern = @"(\*\*([^*]+)\*\*)|(\*([^*]+)\*)";
            // The marked text must contain no asterisk. The double-asterisk alternative is tried
            // first at each position, so `**x**` is read as bold and not as italic. An asterisk
            // that cannot be paired stays as a literal character.
            var matches = Regex.Matches(line, pattern);
            
            // Without any markup, the whole line becomes one run.
            if (matches.Count == 0)
            {
                // Kein Markdown gefunden, normaler Text
                var font = new Font(configuration.LetterToParentsFontFamily, fontSize) { Bold = defaultBold };
                paragraph.AddFormattedText(line, font);
                return;
            }

            // `lastIndex` is where the previous match ended, so the gap before the next match can
            // be copied as plain text.
            int lastIndex = 0;
            foreach (Match match in matches)
            {
                // Text vor dem Match hinzufügen
                if (match.Index > lastIndex)
                {
                    var beforeText = line.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(beforeText))
                    {
                        var normalFont = new Font(configuration.LetterToParentsFontFamily, fontSize) { Bold = defaultBold };
                        paragraph.AddFormattedText(beforeText, normalFont);
                    }
                }

                // Match verarbeiten
                if (match.Groups[1].Success) // **fett**
                {
                    // Group 2 is the text inside the double asterisks, so the markers themselves
                    // are not printed.
                    var boldText = match.Groups[2].Value;
                    var boldFont = new Font(configuration.LetterToParentsFontFamily, fontSize) { Bold = true };
                    paragraph.AddFormattedText(boldText, boldFont);
                }
                else if (match.Groups[3].Success) // *kursiv*
                {
                    var italicText = match.Groups[4].Value;
                    // Italic keeps `defaultBold`, so italic text in a heading comes out as bold
                    // italic.
                    var italicFont = new Font(configuration.LetterToParentsFontFamily, fontSize) { Italic = true, Bold = defaultBold };
                    paragraph.AddFormattedText(italicText, italicFont);
                }

                // Advances past the match, including its asterisks.
                lastIndex = match.Index + match.Length;
            }

            // Restlichen Text hinzufügen
            if (lastIndex < line.Length)
            {
                // Text after the last match, such as " abgeben" in the example above.
                var remainingText = line.Substring(lastIndex);
                if (!string.IsNullOrEmpty(remainingText))
                {
                    var normalFont = new Font(configuration.LetterToParentsFontFamily, fontSize) { Bold = defaultBold };
                    paragraph.AddFormattedText(remainingText, normalFont);
                }
            }
        }
    }
}
