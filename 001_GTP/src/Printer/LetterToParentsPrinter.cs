/*
 * Builds one letter page per pupil in a MigraDoc document. The constructor sorts the pupils once
 * and reads the heading, body and closing templates from the configuration. Print then walks the
 * sorted list and, for each pupil, fills the name and class placeholders in each template. It
 * writes the heading, the current date, the body, the booked weekly activities and the closing.
 * Depending on a configuration flag, the activities go either into a grid (one column per booked
 * weekday, one row per time slot) or into a plain per-day list. Template text may mark spans with
 * double or single asterisks, which ProcessMarkdownLine turns into bold or italic runs in the
 * configured letter font.
 */
using GTP.Common;
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using GTP.Utils;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;

namespace GTP.Printer
{
    /// <summary>
    /// Printer for letters to parents
    /// Uses markdown-like syntax for bold and italic text
    /// </summary>
    public class LetterToParentsPrinter : AbstractPrinter
    {
        /// <summary>
        /// Holds the List returned by SortStudents, so the Count() and ElementAt(i) calls in Print
        /// read the list's count and index instead of running a query.
        /// </summary>
        private IEnumerable<Student> students;
        /// <summary>
        /// The three templates are copied from the configuration once, at construction, so later
        /// changes to those configuration properties do not affect this printer.
        /// </summary>
        private string letterHeading;
        private string letterText;
        private string letterEnding;
        private Configuration configuration;

        public LetterToParentsPrinter(Configuration configuration, IEnumerable<Student> students, string licenceOwner, bool sortByName = false) : base(configuration, licenceOwner)
        {
            this.configuration = configuration;
            // A null collection becomes an empty list here, and Print then returns the prepared
            // document with no letters in it.
            this.students = SortStudents(students, sortByName);
            
            // Load letter templates from configuration
            letterHeading = configuration.LetterToParentsHeading;
            letterText = configuration.LetterToParentsText;
            letterEnding = configuration.LetterToParentsEnding;
        }

        /// <summary>
        /// Sorts students based on the configured sorting option
        /// </summary>
        /// <param name="students">Collection of students to sort</param>
        /// <param name="sortByName">If true, sort by last name and first name. If false, sort by class and last name</param>
        /// <returns>Sorted list of students</returns>
        private static List<Student> SortStudents(IEnumerable<Student> students, bool sortByName)
        {
            if (students == null)
            {
                return new List<Student>();
            }

            // Example for the class order: pupils in 10b, 5a, EF and one with no class come out as
            // 5a, 10b, then EF and the classless pupil. The number 5 sorts before 10, while plain
            // string order would put "10b" first. EF and the classless pupil tie at int.MaxValue,
            // and the class-name key then puts the classless "" ahead of "EF".
            if (sortByName)
            {
                // Sort by last name, then first name
                return students
                    .OrderBy(s => s.LastName ?? "")
                    .ThenBy(s => s.FirstName ?? "")
                    .ToList();
            }
            else
            {
                // Sort by class (extract numeric value and sort naturally), then last name, then first name
                return students
                    .OrderBy(s => ExtractClassNumber(s.SchoolClass?.Name))
                    .ThenBy(s => s.SchoolClass?.Name ?? "")
                    .ThenBy(s => s.LastName ?? "")
                    .ThenBy(s => s.FirstName ?? "")
                    .ToList();
            }
        }

        /// <summary>
        /// Extracts numeric value from class name for proper numerical sorting
        /// </summary>
        /// <param name="className">Class name (e.g., "5a", "10b", "EF")</param>
        /// <returns>Numeric value for sorting, or a high number for non-numeric classes</returns>
        private static int ExtractClassNumber(string? className)
        {
            // Pupils without a class, or with an empty class name, get the same key as non-numeric
            // classes and therefore sort after every numbered class.
            if (string.IsNullOrEmpty(className))
            {
                return int.MaxValue;
            }

            // Use regex to extract the first number
            var match = System.Text.RegularExpressions.Regex.Match(className, @"\d+");
            // Only the first run of digits counts, so "10b" gives 10 and "Q12" gives 12. Classes
            // sharing a number, such as 5a and 5b, tie here and are then ordered by their full
            // name.
            if (match.Success)
            {
                return int.Parse(match.Value);
            }

            // For non-numeric classes (like "EF"), return a high number so they sort last
            return int.MaxValue;
        }

        public override Document Print(GTPOrientation orientation)
        {
            // The base class prepares the document. Everything below appends to
            // document.LastSection, so all letters share one section and are separated only by
            // page breaks.
            Document document = PrepareDocument(orientation);

            // Create one page per student
            for (int i = 0; i < students.Count(); i++)
            {
                Student student = students.ElementAt(i);
                
                // Add custom heading (preserve newlines for proper line breaks)
                AddCustomHeading(document, document.LastSection, ReplacePlaceholder(letterHeading, student));
                
                // Add date with content font size
                Paragraph dateParagraph = document.LastSection.AddParagraph();
                // The date line uses the body font and size but is right-aligned. It shows the
                // local date at print time as day.month.year with zero padding, identical on every
                // letter of one run.
                dateParagraph.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Right;
                dateParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                dateParagraph.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(configuration.LetterToParentsContentFontSize);
                dateParagraph.AddText(DateTime.Now.ToString("dd.MM.yyyy"));
                AddBlankLine(document, 1);
                
                // Add letter text from configuration and replace placeholders
                AddMarkdownParagraph(document, ReplacePlaceholder(letterText, student), configuration.LetterToParentsContentFontSize);
                AddBlankLine(document, 2);
                
                // Add offerings table based on configuration flag
                if (configuration.UseTableFormatInLetter)
                {
                    // The flag only selects the layout; both methods write the same italic notice
                    // when the pupil has no booked day.
                    AddWeeklyOfferingsTable(document, student);
                }
                else
                {
                    AddWeeklyOfferingsList(document, student);
                }
                AddBlankLine(document, 2);
                
                // Add letter ending from configuration and replace placeholders
                AddMarkdownParagraph(document, ReplacePlaceholder(letterEnding, student), configuration.LetterToParentsClosingFontSize);
                
                // Add page break except for the last student
                if (i < students.Count() - 1)
                {
                    // Breaks only between letters, so the document does not end with an empty page
                    // after the last pupil.
                    document.LastSection.AddPageBreak();
                }
            }

            return document;
        }

        /// <summary>
        /// Adds a weekly offerings table with one column per weekday that has offerings
        /// </summary>
        private void AddWeeklyOfferingsTable(Document document, Student student)
        {
            // The uppercase day names become column headers; the list layout uses mixed-case names
            // instead.
            var allDays = new[]
            {
                (Name: "MONTAG", Offerings: student.OfferingsMonday),
                (Name: "DIENSTAG", Offerings: student.OfferingsTuesday),
                (Name: "MITTWOCH", Offerings: student.OfferingsWednesday),
                (Name: "DONNERSTAG", Offerings: student.OfferingsThursday),
                (Name: "FREITAG", Offerings: student.OfferingsFriday)
            };
            // Days whose booking collection is null or empty are dropped, so the grid has exactly
            // as many columns as the pupil has booked days.
            var daysWithOfferings = allDays
                .Where(day => day.Offerings != null && day.Offerings.Any())
                .ToList();

            if (!daysWithOfferings.Any())
            {
                Paragraph noOfferingsParagraph = document.LastSection.AddParagraph("Keine Ganztagsangebote gebucht.");
                noOfferingsParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                noOfferingsParagraph.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(configuration.LetterToParentsContentFontSize);
                noOfferingsParagraph.Format.Font.Italic = true;
                return;
            }

            // Create custom table that supports multi-line cell content
            Table table = document.LastSection.AddTable();
            table.Style = "Table";
            table.Borders.Width = 0.5;
            table.Borders.Color = Colors.Black;

            // Calculate column width - distribute available space evenly
            double availableWidthCm = 17.0; // Page width minus margins (A4: 21cm - 2cm margins = 19cm, but we need some buffer)
            // Worked example: with three booked days, each column is 17 / 3 ≈ 5.67 cm; with one
            // booked day, the single column takes the full 17 cm.
            double columnWidthCm = availableWidthCm / daysWithOfferings.Count;

            // Add columns
            for (int i = 0; i < daysWithOfferings.Count; i++)
            {
                // All columns are added before any row, because MigraDoc gives a row one cell per
                // existing column; the Cells[i] lookups below rely on that.
                table.AddColumn(Unit.FromCentimeter(columnWidthCm));
            }

            // Add header row
            Row headerRow = table.AddRow();
            // MigraDoc repeats heading rows at the top of each page if the table runs onto another
            // page.
            headerRow.HeadingFormat = true;
            headerRow.Height = Unit.FromCentimeter(0.8);

            for (int i = 0; i < daysWithOfferings.Count; i++)
            {
                Cell headerCell = headerRow.Cells[i];
                Paragraph headerPara = headerCell.AddParagraph(daysWithOfferings[i].Name);
                headerPara.Format.Font.Name = configuration.LetterToParentsFontFamily;
                headerPara.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(configuration.LetterToParentsContentFontSize);
                headerPara.Format.Font.Bold = true;
                headerPara.Format.Alignment = ParagraphAlignment.Center;
                
                // Header formatting
                headerCell.Shading.Color = Colors.Transparent;
                headerCell.VerticalAlignment = VerticalAlignment.Center;
                headerCell.Borders.Width = 0.5;
            }

            // Add content rows - one row per time slot with offering names in cells
            // Get all time slots from all days
            var timeSlots = WeeklyOfferingsTimeAlignment.BuildTimeSlots(
                daysWithOfferings.SelectMany(d => d.Offerings ?? Enumerable.Empty<Offering>()),
                configuration.OfferingTimes);

            // For each time slot, create one row with a cell per day
            foreach (var timeSlot in timeSlots)
            {
                // Every slot returned by BuildTimeSlots gets one row, and a day with no offering
                // in that slot leaves its cell empty but bordered.
                Row contentRow = table.AddRow();
                contentRow.Height = Unit.FromCentimeter(1.2);

                // For each day, add the offering that belongs to this time slot
                for (int i = 0; i < daysWithOfferings.Count; i++)
                {
                    Cell contentCell = contentRow.Cells[i];
                    
                    // Find offerings that belong to this time slot for this day
                    var dayOfferings = daysWithOfferings[i].Offerings ?? Enumerable.Empty<Offering>();
                    // Sorts by Name, falling back to Acronym only when Name is null; an empty,
                    // non-null Name sorts as "" ahead of real names.
                    var slotOfferings = dayOfferings
                        .Where(o => WeeklyOfferingsTimeAlignment.BelongsToSlot(o, timeSlot, configuration.OfferingTimes))
                        .OrderBy(o => o.Name ?? o.Acronym)
                        .ToList();

                    // Add each offering for this day at this time slot
                    foreach (var offering in slotOfferings)
                    {
                        // The cell shows the Acronym when Name is null or empty; the same fallback
                        // is used by the list layout.
                        string displayName = string.IsNullOrEmpty(offering.Name) 
                            ? offering.Acronym 
                            : offering.Name;
                        Paragraph offeringPara = contentCell.AddParagraph(displayName);
                        offeringPara.Format.Font.Name = configuration.LetterToParentsFontFamily;
                        offeringPara.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(configuration.LetterToParentsContentFontSize);
                        offeringPara.Format.Font.Bold = false; // Regular weight for offering names
                        offeringPara.Format.Alignment = ParagraphAlignment.Left; // Left align for cleaner look
                        
                        // The time line is added only when showing times is switched on and the
                        // resolver returns a non-blank range for this offering.
                        string effectiveRange = OfferingTimeResolver.FormatEffectiveRange(offering, configuration.OfferingTimes);
                        if (configuration.ShowOfferingTimes && !string.IsNullOrWhiteSpace(effectiveRange))
                        {
                            Paragraph timePara = contentCell.AddParagraph(effectiveRange);
                            timePara.Format.Font.Name = configuration.LetterToParentsFontFamily;
                            // Worked example: content size 11 gives 10 pt for the time line, while
                            // size 8 stays at 8 pt because Math.Max keeps it from going below 8.
                            timePara.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(Math.Max(8, configuration.LetterToParentsContentFontSize - 1));
                            timePara.Format.Font.Bold = false;
                            timePara.Format.Font.Color = Colors.DarkBlue;
                            timePara.Format.Alignment = ParagraphAlignment.Left;
                        }

                        // Add room below the offering in smaller, muted font
                        if (configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
                        {
                            // The room is shown in parentheses and grey below the offering, only
                            // when room display is on and a room is set.
                            Paragraph roomPara = contentCell.AddParagraph($"({offering.Room})");
                            roomPara.Format.Font.Name = configuration.LetterToParentsFontFamily;
                            roomPara.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(Math.Max(8, configuration.LetterToParentsContentFontSize - 1));
                            roomPara.Format.Font.Bold = false;
                            roomPara.Format.Font.Color = Colors.Gray;
                            roomPara.Format.Alignment = ParagraphAlignment.Left;
                        }
                    }
                    
                    // Content cell formatting
                    contentCell.Shading.Color = Colors.Transparent;
                    // Top alignment keeps the first offering of every day at the same height, even
                    // when the cells hold different numbers of offerings.
                    contentCell.VerticalAlignment = VerticalAlignment.Top; // Align to top for proper vertical flow
                    contentCell.Borders.Width = 0.5;
                }
            }
        }

        /// <summary>
        /// Adds a weekly offerings list grouped by weekday
        /// </summary>
        private void AddWeeklyOfferingsList(Document document, Student student)
        {
            // Define the days and their offerings
            var daysWithOfferings = new[]
            {
                (Name: "Montag", Offerings: student.OfferingsMonday),
                (Name: "Dienstag", Offerings: student.OfferingsTuesday),
                (Name: "Mittwoch", Offerings: student.OfferingsWednesday),
                (Name: "Donnerstag", Offerings: student.OfferingsThursday),
                (Name: "Freitag", Offerings: student.OfferingsFriday)
            }.Where(day => day.Offerings != null && day.Offerings.Any()).ToList();

            if (!daysWithOfferings.Any())
            {
                Paragraph noOfferingsParagraph = document.LastSection.AddParagraph("Keine Ganztagsangebote gebucht.");
                noOfferingsParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                noOfferingsParagraph.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(configuration.LetterToParentsContentFontSize);
                noOfferingsParagraph.Format.Font.Italic = true;
                return;
            }

            // Add each day with its offerings
            for (int i = 0; i < daysWithOfferings.Count; i++)
            {
                // The Where filter above guarantees that day.Offerings is non-null and non-empty
                // here.
                var day = daysWithOfferings[i];
                AddWeekdaySection(document, day.Name, day.Offerings);
                
                // Add blank line between days (except for the last day)
                if (i < daysWithOfferings.Count - 1)
                {
                    // Spacing is added only between days, not after the last one.
                    AddBlankLine(document, 1);
                }
            }
        }

        /// <summary>
        /// Converts a collection of offerings to a detailed string with name and room
        /// </summary>
        private string ToDetailString(IEnumerable<Offering> offerings)
        {
            return string.Join("\n", offerings.Select(o => $"{(string.IsNullOrEmpty(o.Name) ? o.Acronym : o.Name)}{(string.IsNullOrEmpty(o.Room) ? "" : $" ({o.Room})")}"));
        }

        /// <summary>
        /// Replaces placeholders in text with actual student values
        /// </summary>
        private string ReplacePlaceholder(string text, Student student)
        {
            // String.Replace with a null replacement deletes the placeholder, so for a pupil
            // without a class the class placeholder simply vanishes from the text.
            return text
                .Replace(Consts.PLACEHOLDER_FIRSTNAME, student.FirstName)
                .Replace(Consts.PLACEHOLDER_LASTNAME, student.LastName)
                .Replace(Consts.PLACEHOLDER_SCHOOLCLASS, student.SchoolClass?.Name);
        }

        /// <summary>
        /// Adds a custom heading preserving newlines and using the configured heading font size
        /// </summary>
        private void AddCustomHeading(Document document, Section section, string headingText)
        {
            // The whole heading goes into one centred paragraph. Passing true as defaultBold makes
            // all of it bold, including any italic spans. One blank line then follows the heading.
            Paragraph headingParagraph = section.AddParagraph();
            headingParagraph.Format.Alignment = ParagraphAlignment.Center;
            
            // Process the heading text and preserve newlines using the configured heading font size
            ProcessMarkdownLine(headingParagraph, headingText, configuration.LetterToParentsHeadingFontSize, true);
            AddBlankLine(document, 1);
        }

        /// <summary>
        /// Adds a weekday section with bold header and offering list
        /// </summary>
        private void AddWeekdaySection(Document document, string weekday, IEnumerable<Offering> offerings)
        {
            // Add weekday header
            Paragraph weekdayHeader = document.LastSection.AddParagraph();
            // Only this text run carries the bold font; the paragraph itself keeps the document's
            // default format.
            MigraDoc.DocumentObjectModel.Font headerFont = new MigraDoc.DocumentObjectModel.Font(configuration.LetterToParentsFontFamily, MigraDoc.DocumentObjectModel.Unit.FromPoint(configuration.LetterToParentsContentFontSize))
            {
                Bold = true
            };
            weekdayHeader.AddFormattedText(weekday, headerFont);
            
            // Add offerings for this day
            foreach (Offering offering in offerings)
            {
                Paragraph offeringParagraph = document.LastSection.AddParagraph();
                
                // Format offering name with times and room
                string offeringText = string.IsNullOrEmpty(offering.Name) ? offering.Acronym : offering.Name;

                string effectiveRange = OfferingTimeResolver.FormatEffectiveRange(offering, configuration.OfferingTimes);
                if (configuration.ShowOfferingTimes && !string.IsNullOrWhiteSpace(effectiveRange))
                {
                    offeringText += $" ({effectiveRange})";
                }

                if (configuration.ShowOfferingRooms && !string.IsNullOrEmpty(offering.Room))
                {
                     offeringText += $" - {offering.Room}";
                }

                offeringParagraph.AddText(offeringText);
                // The font is set on the paragraph format, which covers the text already added
                // above.
                offeringParagraph.Format.Font.Name = configuration.LetterToParentsFontFamily;
                offeringParagraph.Format.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(configuration.LetterToParentsContentFontSize);
            }
        }

        /// <summary>
        /// Adds a paragraph with content font size thats supporting markdown syntax for bold and italic
        /// </summary>
        private void AddMarkdownParagraph(Document document, string text, int fontSize)
        {
            // A null or empty template adds nothing at all, not even an empty paragraph.
            if (string.IsNullOrEmpty(text))
                return;
            
            // Split by newlines and create separate paragraphs for each line
            string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            
            // Each line becomes its own paragraph, and empty lines still add an empty paragraph,
            // so blank lines in the template show as vertical gaps. "\r\n" is listed first so that
            // Windows line breaks split once instead of adding an extra empty line.
            foreach (string line in lines)
            {
                Paragraph paragraph = document.LastSection.AddParagraph();
                if (!string.IsNullOrEmpty(line))
                {
                    // Body lines are processed with defaultBold false, so only the double-asterisk
                    // spans come out bold.
                    ProcessMarkdownLine(paragraph, line, fontSize, false);
                }
            }
        }
        
        /// <summary>
        ///  Processes markdown syntax in the line of text
        /// </summary>
        private void ProcessMarkdownLine(Paragraph paragraph, string line, int fontSize, bool defaultBold = false)
        {
            // Pattern to match **bold** or *italic* markdown
            string pattern = @"(\*\*([^*]+)\*\*)|(\*([^*]+)\*)";
            // At each position the bold alternative is tried first, so a double-asterisk span is
            // not read as italic. Span contents cannot contain asterisks, so a lone asterisk stays
            // literal text, but two single asterisks on a line, as in "3 * 4 * 5", make the text
            // between them italic.
            System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(line, pattern);
            
            // A line without markers becomes a single run in the default weight.
            if (matches.Count == 0)
            {
                // No markdown, just add regular text
                MigraDoc.DocumentObjectModel.Font normalFont = new MigraDoc.DocumentObjectModel.Font(configuration.LetterToParentsFontFamily, MigraDoc.DocumentObjectModel.Unit.FromPoint(fontSize))
                {
                    Bold = defaultBold
                };
                paragraph.AddFormattedText(line, normalFont);
                return;
            }
            
            // lastIndex marks the end of the last consumed match. Example: "Hallo **Max**, *bitte*
            // lesen" gives "Hallo " plain, "Max" bold, ", " plain, "bitte" italic and " lesen"
            // plain.
            int lastIndex = 0;
            
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                // Add text before the match
                if (match.Index > lastIndex)
                {
                    string beforeText = line.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(beforeText))
                    {
                        MigraDoc.DocumentObjectModel.Font normalFont = new MigraDoc.DocumentObjectModel.Font(configuration.LetterToParentsFontFamily, MigraDoc.DocumentObjectModel.Unit.FromPoint(fontSize))
                        {
                            Bold = defaultBold
                        };
                        paragraph.AddFormattedText(beforeText, normalFont);
                    }
                }
                
                // Add the matched text with formatting
                if (match.Groups[1].Success) // **bold**
                {
                    // Group 2 holds only the inner text, so the asterisks themselves are never
                    // printed.
                    string boldText = match.Groups[2].Value;
                    MigraDoc.DocumentObjectModel.Font boldFont = new MigraDoc.DocumentObjectModel.Font(configuration.LetterToParentsFontFamily, MigraDoc.DocumentObjectModel.Unit.FromPoint(fontSize))
                    {
                        Bold = true  // Bold text always stays bold
                    };
                    paragraph.AddFormattedText(boldText, boldFont);
                }
                else if (match.Groups[3].Success) // *italic*
                {
                    string italicText = match.Groups[4].Value;
                    MigraDoc.DocumentObjectModel.Font italicFont = new MigraDoc.DocumentObjectModel.Font(configuration.LetterToParentsFontFamily, MigraDoc.DocumentObjectModel.Unit.FromPoint(fontSize))
                    {
                        Italic = true,
                        Bold = defaultBold  // Italic text inherits default bold setting
                    };
                    paragraph.AddFormattedText(italicText, italicFont);
                }
                
                // Moving past the whole match, markers included, lets the next gap start right
                // after the closing asterisks.
                lastIndex = match.Index + match.Length;
            }
            
            // Add remaining text after the last match
            if (lastIndex < line.Length)
            {
                // Text after the last marker still gets the default weight, so headings stay bold
                // to the end of the line.
                string remainingText = line.Substring(lastIndex);
                if (!string.IsNullOrEmpty(remainingText))
                {
                    MigraDoc.DocumentObjectModel.Font normalFont = new MigraDoc.DocumentObjectModel.Font(configuration.LetterToParentsFontFamily, MigraDoc.DocumentObjectModel.Unit.FromPoint(fontSize))
                    {
                        Bold = defaultBold
                    };
                    paragraph.AddFormattedText(remainingText, normalFont);
                }
            }
        }
    }
}
