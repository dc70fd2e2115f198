/*
 * Builds the weekly all-day timetable as one MigraDoc table: a first column for the offering type
 * and five weekday columns, with thick separators. GenerateDocument writes the header row and then
 * filters the offerings through ShouldShowOfferingType. It groups them by type and passes each
 * group to AddOfferingTypeRow. That method fills each day cell with the offerings in
 * SortOfferingsByPattern order and marks each teacher with a colour. The colour is applied either
 * to the text or, when UseTeacherBackgroundColor is set, as paragraph shading with a black or
 * white text colour chosen by GetContrastColor. The header and cell fonts come from the base class
 * and are recoloured here before use.
 */
using System.Text.RegularExpressions;
using GTP.Config;
using GTP.Entities;
using GTP.Extensions;
using GTP.Types;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using Document = MigraDoc.DocumentObjectModel.Document;

namespace GTP.Printer
{
    /// <summary>
    /// Prints only offerings whose Day maps to one of the first five Day values. Offerings on other
    /// days are never shown.
    /// </summary>
    public class FulldaySchedulePrinter : AbstractPrinter
    {
        /// <summary>
        /// Lists held by reference, with no copy, so later changes to them show up in the next
        /// Print.
        /// </summary>
        private List<Offering> offerings;
        private List<Teacher> teachers;
        private Configuration configuration;

        public FulldaySchedulePrinter(Configuration configuration, List<Offering> offerings, List<Teacher> teachers, string licenceOwner) 
            : base(configuration, licenceOwner)
        {
            this.configuration = configuration;
            this.offerings = offerings;
            this.teachers = teachers;
        }

        /// <summary>
        /// Each call builds a new document, but it recolours the shared base-class fonts again.
        /// </summary>
        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        /// <summary>
        /// Generates a daily schedule document showing all offerings organized by day and time
        /// </summary>
        /// <param name="orientation">Document orientation</param>
        /// <returns>MigraDoc Document with the daily schedule</returns>
        private Document GenerateDocument(GTPOrientation orientation)
        {
            var document = PrepareDocument(orientation);
            AddHeading(document, document.LastSection, "Ganztags-Stundenplan", true, true);
            var table = AddTable(document);
                
            // Configure widths with thicker separator lines
            var offeringColumn = table.AddColumn(Unit.FromCentimeter(4));
            offeringColumn.Format.Alignment = ParagraphAlignment.Left;
            offeringColumn.Borders.Left.Width = 1.5; // Thick left border of offering column
                
            // Five day columns of 4.5 cm next to the 4 cm offering column give a table 26.5 cm
            // wide.
            for (var i = 0; i < 5; i++)
            {
                var dayColumn = table.AddColumn(Unit.FromCentimeter(4.5));
                dayColumn.Format.Alignment = ParagraphAlignment.Center;
                dayColumn.Borders.Left.Width = 1.5; // Thick separator between day columns
            }
                
            // Add thick border at the end of the table
            table.Columns[5].Borders.Right.Width = 1.5;

            // Add header row with shading and formatting
            var headerRow = table.AddRow();
            headerRow.Borders.Bottom.Width = 1.5;
            headerRow.Borders.Top.Width = 1.5;
            headerRow.Format.Font.Bold = true;
            headerRow.TopPadding = Unit.FromPoint(4);
            headerRow.BottomPadding = Unit.FromPoint(4);
            
            // Apply header colors
            headerRow.Shading.Color = headerRowBackgroundColor;
            // The base-class header font object is recoloured, and every header cell below takes
            // that colour.
            _fontHeaderCells.Color = headerRowForegroundColor;
                
            // Header cells
            var headerDayOffer = headerRow.Cells[0];
            var headerMon = headerRow.Cells[1];
            var headerTue = headerRow.Cells[2];
            var headerWed = headerRow.Cells[3];
            var headerThu = headerRow.Cells[4];
            var headerFri = headerRow.Cells[5];
            
            headerDayOffer.AddParagraph().AddFormattedText("Angebot", _fontHeaderCells);
            headerMon.AddParagraph().AddFormattedText("Montag", _fontHeaderCells);
            headerTue.AddParagraph().AddFormattedText("Dienstag", _fontHeaderCells);
            headerWed.AddParagraph().AddFormattedText("Mittwoch", _fontHeaderCells);
            headerThu.AddParagraph().AddFormattedText("Donnerstag", _fontHeaderCells);
            headerFri.AddParagraph().AddFormattedText("Freitag", _fontHeaderCells);
            
            // Reset data cell font color
            _fontCells.Color = Colors.Black;

            // Group offerings by type and add rows for each offering type
            var offeringTypes = offerings
                .Where(o => ShouldShowOfferingType(o.OfferingType))
                .GroupBy(o => o.OfferingType)
                .OrderBy(g => g.Key)
                .ToList();

            // The data rows rely on _fontCells having been set to black just above.
            foreach (var offeringTypeGroup in offeringTypes)
            {
                AddOfferingTypeRow(table, offeringTypeGroup.Key, offeringTypeGroup.ToList());
            }

            return document;
        }

        /// <summary>
        /// Adds a table row for an offering type with schedule information
        /// </summary>
        /// <param name="table">The table to add the row to</param>
        /// <param name="offeringType">The offering type</param>
        /// <param name="offerings">Offerings of this type</param>
        private void AddOfferingTypeRow(Table table, OfferingType offeringType, List<Offering> offerings)
        {
            // One row per offering type, so every offering of that type for the whole week sits in
            // this single row.
            var row = table.AddRow();
            row.Borders.Bottom.Width = 1;
            row.TopPadding = Unit.FromPoint(2);
            row.BottomPadding = Unit.FromPoint(2);
            
            // Offering type cell with time range
            var offeringCell = row.Cells[0];
            var offeringPara = offeringCell.AddParagraph();
            offeringPara.AddFormattedText(GetOfferingTypeDisplay(offeringType), _fontCells);
            
            // A second line with the configured time range is added only when one exists.
            var timeRange = GetTimeRangeForOfferingType(offeringType);
            if (!string.IsNullOrEmpty(timeRange))
            {
                offeringPara.AddLineBreak();
                // The time range is printed in grey, one point smaller than the cell font.
                var timeFont = new MigraDoc.DocumentObjectModel.Font(_fontCells.Name, _fontCells.Size - Unit.FromPoint(1))
                {
                    Color = Colors.Gray
                };
                offeringPara.AddFormattedText(timeRange, timeFont);
            }
            
            offeringCell.Format.Alignment = ParagraphAlignment.Left;
            offeringCell.Format.Font.Bold = true;
            
                // Day columns
            for (var i = 0; i < 5; i++)
            {
                // Column i + 1 lists offerings whose Day has underlying value i. This matches the
                // headers only if Day values 0–4 are Monday to Friday in that order.
                var day = (Day)i;
                var cell = row.Cells[i + 1];
                var offeringsForDay = offerings.Where(o => o.Day == day).ToList();
                
                if (offeringsForDay.Any())
                {
                    var sortedOfferings = SortOfferingsByPattern(offeringsForDay);
                    
                    foreach (var offering in sortedOfferings)
                    {
                        // The first teacher with a matching id is used. Without a match only the
                        // acronym is printed.
                        var teacher = teachers.FirstOrDefault(t => t.Id == offering.TeacherId);
                        
                        var paragraph = cell.AddParagraph();
                        
                        if (teacher != null)
                        {
                            // Get teacher color
                            var teacherColor = GetTeacherColor(teacher);
                            
                            // Background mode shades just the paragraph for this one offering, so
                            // several teachers in one cell each keep their own colour band.
                            if (configuration.UseTeacherBackgroundColor)
                            {
                                // Apply teacher color as background with contrasting text
                                paragraph.Format.Shading.Color = teacherColor;
                                // The text colour set here applies to AddText below, because that
                                // text has no formatted-text font of its own.
                                paragraph.Format.Font.Color = GetContrastColor(teacherColor);
                                
                                // Remove padding and margins from the paragraph
                                paragraph.Format.LeftIndent = Unit.FromMillimeter(0);
                                paragraph.Format.RightIndent = Unit.FromMillimeter(0);
                                paragraph.Format.SpaceBefore = Unit.FromMillimeter(0);
                                paragraph.Format.SpaceAfter = Unit.FromMillimeter(0);
                                
                                paragraph.AddText($"{offering.Acronym} ({teacher.Name})");
                            }
                            else
                            {
                                // Text mode prints the acronym in the normal cell font and the
                                // teacher name in the teacher's colour.
                                paragraph.AddFormattedText($"{offering.Acronym}", _fontCells);
                                
                                // Show teacher name in color
                                var teacherFont = new MigraDoc.DocumentObjectModel.Font(_fontCells.Name, _fontCells.Size)
                                {
                                    Color = teacherColor
                                };
                                paragraph.AddFormattedText($" ({teacher.Name})", teacherFont);
                            }
                        }
                        else
                        {
                            paragraph.AddFormattedText($"{offering.Acronym}", _fontCells);
                        }
                    }
                }
                else
                {
                    // A day without offerings still gets an empty paragraph.
                    cell.AddParagraph().AddText("");
                }
                    
                // Top alignment keeps the lists in all five day columns starting on the same line,
                // however long each list is.
                cell.Format.Alignment = ParagraphAlignment.Left;
                cell.VerticalAlignment = VerticalAlignment.Top;
                // Set consistent alignment and minimal padding
                cell.Format.LeftIndent = Unit.FromMillimeter(0);
                cell.Format.RightIndent = Unit.FromMillimeter(0);
            }
        }

        /// <summary>
        /// Sorts offerings by pattern: First by base pattern (AG2, AG3, AG4), then by acronym
        /// </summary>
        /// <param name="offerings">List of offerings to sort</param>
        /// <returns>Sorted list of offerings</returns>
        private List<Offering> SortOfferingsByPattern(List<Offering> offerings)
        {
            // Offerings are bucketed by ExtractBasePattern. The buckets are ordered by key and
            // then by full acronym inside each bucket. Example: "AG3 - Chor", "AG2 - Tanz" and
            // "AG2 - Chor" give the order "AG2 - Chor", "AG2 - Tanz", "AG3 - Chor".
            var groupedByPattern = new Dictionary<string, List<Offering>>();
            
            foreach (var offering in offerings)
            {
                var basePattern = ExtractBasePattern(offering.Acronym);
                if (!groupedByPattern.ContainsKey(basePattern))
                {
                    groupedByPattern[basePattern] = new List<Offering>();
                }
                groupedByPattern[basePattern].Add(offering);
            }
            
            var sortedResult = new List<Offering>();
            
            // Keys are compared as strings with the default comparer, so "AG10" sorts before
            // "AG2".
            foreach (var patternGroup in groupedByPattern.OrderBy(kvp => kvp.Key))
            {
                var sortedInGroup = patternGroup.Value.OrderBy(o => o.Acronym).ToList();
                sortedResult.AddRange(sortedInGroup);
            }
            
            return sortedResult;
        }

        /// <summary>
        /// Extracts the base pattern from an acronym (everything before the first number)
        /// </summary>
        /// <param name="acronym">The offering acronym</param>
        /// <returns>Base pattern (e.g., "AG2", "AG3" from "AG2 - Murmel AG")</returns>
        private string ExtractBasePattern(string acronym)
        {
            // A null acronym becomes an empty key, so it can still serve as a dictionary key.
            if (string.IsNullOrEmpty(acronym)) return acronym ?? "";
            
            // Find pattern like "AG2", "M3", "S12", etc. (letters followed by numbers)
            var match = Regex.Match(acronym, @"^([A-Za-z]+\d+)");
            // Letters followed directly by digits: "AG2 - Chor" gives "AG2". "AG 2" does not match
            // here, because of the space.
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            
            // If no letter+number pattern, try to find at least a letter prefix
            match = Regex.Match(acronym, @"^([A-Za-z]+)");
            // The second try covers text without a digit right after the letters, so "Lernzeit 1"
            // gives "Lernzeit".
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            
            // Reached when the acronym starts with a digit, space, umlaut or other non-ASCII
            // letter. The whole acronym then forms its own group.
            return acronym;
        }

        /// <summary>
        /// Gets the color for an offering type from configuration
        /// </summary>
        /// <param name="offeringType">The offering type</param>
        /// <returns>Color for the offering type</returns>
        private MigraDoc.DocumentObjectModel.Color GetOfferingTypeColor(OfferingType offeringType)
        {
            // Maps each offering type to its configured background colour through ToMigraDocColor.
            // Any other type is white.
            return offeringType switch
            {
                OfferingType.GROUP_UNTIL_13 => ToMigraDocColor(configuration.GroupBackgroundColor),
                OfferingType.LUNCH => ToMigraDocColor(configuration.LunchBackgroundColor),
                OfferingType.LEARN_TIME => ToMigraDocColor(configuration.LearntimeBackgroundColor),
                OfferingType.AG => ToMigraDocColor(configuration.AgBackgroundColor),
                _ => Colors.White
            };
        }

        /// <summary>
        /// Gets the color for a teacher
        /// </summary>
        /// <param name="teacher">The teacher</param>
        /// <returns>Color for the teacher</returns>
        private MigraDoc.DocumentObjectModel.Color GetTeacherColor(Teacher teacher)
        {
            // Only "#RRGGBB" strings are parsed. Any other form, or invalid hex digits that make
            // Convert.ToByte throw, falls through to the default.
            if (!string.IsNullOrEmpty(teacher.Color))
            {
                // Teacher.Color is already a hex string
                try
                {
                    if (teacher.Color.StartsWith("#"))
                    {
                        var hexColor = teacher.Color.Substring(1);
                        if (hexColor.Length == 6)
                        {
                            // Each pair is read as base-16, so "#FF8000" gives R 255, G 128, B 0.
                            var r = Convert.ToByte(hexColor.Substring(0, 2), 16);
                            var g = Convert.ToByte(hexColor.Substring(2, 2), 16);
                            var b = Convert.ToByte(hexColor.Substring(4, 2), 16);
                            return new MigraDoc.DocumentObjectModel.Color(r, g, b);
                        }
                    }
                }
                catch
                {
                    // Fall through to default
                }
            }
            
            // The fallback is light grey in background mode, so that black text stays readable on
            // it, and black in text mode.
            return configuration.UseTeacherBackgroundColor ? 
                new MigraDoc.DocumentObjectModel.Color(240, 240, 240) : 
                Colors.Black;
        }

        /// <summary>
        /// Gets a contrasting color for text based on background color
        /// </summary>
        /// <param name="backgroundColor">Background color</param>
        /// <returns>Contrasting text color</returns>
        private MigraDoc.DocumentObjectModel.Color GetContrastColor(MigraDoc.DocumentObjectModel.Color backgroundColor)
        {
            // Calculate luminance and return black or white accordingly
            var luminance = (0.299 * backgroundColor.R + 0.587 * backgroundColor.G + 0.114 * backgroundColor.B);
            // Each channel is weighted, giving 0–255. "#FF8000" gives 76.2 + 75.1 + 0 = 151.4,
            // above 128, so black text. The fallback grey 240 also gets black. Pure blue gives
            // 29.1, so white text.
            return luminance > 128 ? Colors.Black : Colors.White;
        }

        /// <summary>
        /// Gets the display name for an offering type
        /// </summary>
        /// <param name="offeringType">The offering type</param>
        /// <returns>Display name for the offering type</returns>
        private string GetOfferingTypeDisplay(OfferingType offeringType)
        {
            // The name comes from the enum extension GetDescription.
            return offeringType.GetDescription();
        }

        /// <summary>
        /// Gets the time range for a specific offering type from configuration
        /// </summary>
        /// <param name="offeringType">The offering type</param>
        /// <returns>Time range string</returns>
        private string GetTimeRangeForOfferingType(OfferingType offeringType)
        {
            // A null configuration, a null OfferingTimes or a missing entry all give an empty
            // string, which leaves out the time line.
            if (configuration?.OfferingTimes?.ContainsKey(offeringType) == true)
            {
                return configuration.OfferingTimes[offeringType].TimeRange;
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Determines whether an offering type should be shown in the printout based on configuration settings
        /// </summary>
        /// <param name="offeringType">The offering type to check</param>
        /// <returns>True if the offering type should be shown</returns>
        private bool ShouldShowOfferingType(OfferingType offeringType)
        {
            switch (offeringType)
            {
                case OfferingType.GROUP_UNTIL_13:
                    // Group rows appear only when ShowGroupUntil13 is exactly true. If the
                    // configuration is null, they are hidden.
                    return configuration?.ShowGroupUntil13 == true;
                case OfferingType.LUNCH:
                case OfferingType.LEARN_TIME:
                case OfferingType.AG:
                    return true;
                default:
                    // Any other offering type, including one added to the enum later, is shown.
                    return true;
            }
        }
    }
}
