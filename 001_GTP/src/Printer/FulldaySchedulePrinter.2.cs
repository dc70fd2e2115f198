/*
 * Builds the all-day timetable as one six-column table: a label column for the offering type and
 * one column for each weekday from Monday to Friday. GenerateDocument writes the header row,
 * filters offerings with ShouldShowOfferingType and groups them by type in enum order.
 * AddOfferingTypeRow then fills one row per type. In each day cell, offerings are ordered through
 * SortOfferingsByPattern and ExtractBasePattern. Each one shows its teacher's name, colored from
 * the teacher's hex color, either as text color or as paragraph shading with a contrasting font
 * color, depending on UseTeacherBackgroundColor.
 */
using GTP.Entities;
using GTP.Types;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using GTP.Config;
using GTP.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GTP.Printer
{
    public class FulldaySchedulePrinter : AbstractPrinter
    {
        private List<Offering> offerings;
        private List<Teacher> teachers;
        /// <summary>
        /// Kept in this class because the teacher colors, time ranges and visibility rules read it
        /// after construction.
        /// </summary>
        private Configuration configuration;

        public FulldaySchedulePrinter(Configuration configuration, List<Offering> offerings, List<Teacher> teachers, string licenceOwner) : base(configuration, licenceOwner)
        {
            this.configuration = configuration; // Speichern der configuration
            this.offerings = offerings;
            this.teachers = teachers;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(orientation);
        }

        private Document GenerateDocument(GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);

            AddHeading(document, document.LastSection, "Ganztags-Stundenplan", true, true);

            // Erstelle eine Tabelle mit 6 Spalten (Angebot + 5 Tage)
            Table table = AddTable(document);
            
            // Spalten definieren - feste Breiten für bessere Kontrolle
            Column offeringColumn = table.AddColumn(Unit.FromCentimeter(4.0));
            // Widths are fixed: 4 cm plus five 4.5 cm day columns, 26.5 cm in total, whatever the
            // page width or orientation.
            offeringColumn.Format.Alignment = ParagraphAlignment.Left;
            offeringColumn.Borders.Left.Width = 1.5; // Linker Rahmen für die erste Spalte
            
            // Tage mit dickeren Rahmen
            for (int i = 0; i < 5; i++)
            {
                Column dayColumn = table.AddColumn(Unit.FromCentimeter(4.5)); // Mehr Platz für längere Texte
                dayColumn.Format.Alignment = ParagraphAlignment.Center;
                // Every column gets a 1.5 pt left border; Columns[5], the Friday column and the
                // last of six, also gets the closing right border below.
                dayColumn.Borders.Left.Width = 1.5; // Dickere Rahmen zwischen Tagspalten
            }
            
            // Rechter Rahmen für die letzte Spalte
            table.Columns[5].Borders.Right.Width = 1.5;

            // Header-Zeile
            Row headerRow = table.AddRow();
            headerRow.Borders.Bottom.Width = 1.5;
            headerRow.Borders.Top.Width = 1.5; // Auch oben einen dickeren Rahmen
            headerRow.Format.Font.Bold = true;
            headerRow.TopPadding = 4;
            headerRow.BottomPadding = 4;
            
            // Header-Farben setzen
            headerRow.Shading.Color = this.headerRowBackgroundColor;
            // This changes the base class's shared header font object, so every later use of
            // _fontHeaderCells in this printer carries the header foreground color.
            _fontHeaderCells.Color = this.headerRowForegroundColor;

            headerRow.Cells[0].AddParagraph().AddFormattedText("Angebot", _fontHeaderCells);
            headerRow.Cells[1].AddParagraph().AddFormattedText("Montag", _fontHeaderCells);
            headerRow.Cells[2].AddParagraph().AddFormattedText("Dienstag", _fontHeaderCells);
            headerRow.Cells[3].AddParagraph().AddFormattedText("Mittwoch", _fontHeaderCells);
            headerRow.Cells[4].AddParagraph().AddFormattedText("Donnerstag", _fontHeaderCells);
            headerRow.Cells[5].AddParagraph().AddFormattedText("Freitag", _fontHeaderCells);

            // Schriftfarbe auf schwarz für normale Zellen setzen
            _fontCells.Color = Colors.Black;

            // Gruppiere Angebote nach Typ und sortiere nach Typ
            var offeringsByType = offerings
                .Where(o => ShouldShowOfferingType(o.OfferingType))
                .GroupBy(o => o.OfferingType)
                .OrderBy(g => g.Key)
                .ToList();

            // _fontCells was set to black just above and is used for the normal cells. Groups come
            // ordered by the enum's underlying value, one row each, and a type with no offerings
            // gets no row.
            foreach (var typeGroup in offeringsByType)
            {
                AddOfferingTypeRow(table, typeGroup.Key, typeGroup.ToList());
            }

            return document;
        }

        private void AddOfferingTypeRow(Table table, OfferingType offeringType, List<Offering> offerings)
        {
            // Fills one row: the type label and its configured time go in the first cell. For each
            // of the five days, every offering of this type on that day is added, one paragraph
            // each.
            Row row = table.AddRow();
            
            // Rahmen und Abstände der Zeile
            row.Borders.Bottom.Width = 1;
            row.TopPadding = 2;
            row.BottomPadding = 2;

            // Angebotsbezeichnung (nur erste Zelle)
            Cell offeringTypeCell = row.Cells[0];
            
            // Angebotstyp im linken Bereich
            var offeringTypeParagraph = offeringTypeCell.AddParagraph();
            // The label is the type's description text, set in the normal cell font and made bold
            // through the cell format below.
            offeringTypeParagraph.AddFormattedText(GetOfferingTypeDisplay(offeringType), _fontCells);
            
            // Zeitangabe (kleiner und grau)
            string timeRange = GetTimeRangeForOfferingType(offeringType);
            // The time line is added only when the configuration has a time range for this type;
            // it is gray and one point smaller than the cell font.
            if (!string.IsNullOrEmpty(timeRange))
            {
                offeringTypeParagraph.AddLineBreak();
                Font smallFont = new Font(_fontCells.Name, _fontCells.Size - 1) 
                { 
                    Color = Colors.Gray 
                };
                offeringTypeParagraph.AddFormattedText(timeRange, smallFont);
            }
            
            // Angebotsbezeichnung linksbündig und fett
            offeringTypeCell.Format.Alignment = ParagraphAlignment.Left;
            offeringTypeCell.Format.Font.Bold = true;

            // Für jeden Tag die entsprechenden Angebote hinzufügen
            for (int day = 0; day < 5; day++)
            {
                // The loop index 0 to 4 is cast to Day and compared with each offering's Day. The
                // matching cell is day + 1, because cell 0 holds the type label.
                Day currentDay = (Day)day;
                Cell dayCell = row.Cells[day + 1];

                var offeringsForDayAndType = offerings
                    .Where(o => o.Day == currentDay)
                    .ToList();

                if (offeringsForDayAndType.Any())
                {
                    // Angebote nach Pattern sortiert hinzufügen
                    var sortedOfferings = SortOfferingsByPattern(offeringsForDayAndType);
                    
                    foreach (Offering offering in sortedOfferings)
                    {
                        // The teacher is found by TeacherId; an offering whose teacher is not in
                        // the list is printed as its acronym alone.
                        var teacher = teachers.FirstOrDefault(t => t.Id == offering.TeacherId);
                        
                        // Ein Paragraph pro Angebot
                        Paragraph paragraph = dayCell.AddParagraph();
                        
                        if (teacher != null)
                        {
                            var teacherColor = GetTeacherColor(teacher);
                            
                            // Hintergrundfarbe auf Paragraph-Ebene
                            if (configuration.UseTeacherBackgroundColor)
                            {
                                // Setze die Hintergrundfarbe direkt im Paragraph-Format
                                paragraph.Format.Shading.Color = teacherColor;
                                
                                // Setze Textfarbe basierend auf Hintergrundfarbe
                                var contrastColor = GetContrastColor(teacherColor);
                                // Shading and font color are set on the paragraph, so only this
                                // offering's line is colored and its text stays readable: a dark
                                // teacher color gets white text, a light one black.
                                paragraph.Format.Font.Color = contrastColor;
                                
                                // Kein zusätzlicher Einzug oder Abstand
                                paragraph.Format.LeftIndent = Unit.FromMillimeter(0);
                                paragraph.Format.RightIndent = Unit.FromMillimeter(0);
                                paragraph.Format.SpaceBefore = Unit.FromMillimeter(0);
                                paragraph.Format.SpaceAfter = Unit.FromMillimeter(0);
                                
                                // Kürzel und Lehrername in einem Paragraph
                                paragraph.AddText(offering.Acronym + " (" + teacher.Name + ")");
                            }
                            else
                            {
                                // Without background mode, the acronym uses the normal cell font
                                // and only the teacher name takes the teacher color.
                                paragraph.AddFormattedText(offering.Acronym, _fontCells);
                                
                                // Lehrername in Klammern in Lehrerfarbe hinzufügen
                                Font teacherFont = new Font(_fontCells.Name, _fontCells.Size) 
                                { 
                                    Color = teacherColor 
                                };
                                paragraph.AddFormattedText(" (" + teacher.Name + ")", teacherFont);
                            }
                        }
                        else
                        {
                            paragraph.AddFormattedText(offering.Acronym, _fontCells);
                        }
                    }
                }
                else
                {
                    // Leere Zelle
                    Paragraph emptyPara = dayCell.AddParagraph();
                    // A day with no offering of this type still gets one empty paragraph.
                    emptyPara.AddText("");
                }

                // Generelle Formatierung der Tagzelle
                dayCell.Format.Alignment = ParagraphAlignment.Left;
                // Top alignment starts each day's list at the top when another day in the same row
                // has more entries.
                dayCell.VerticalAlignment = VerticalAlignment.Top;
                
                // Kein zusätzlicher Einzug in der Tagzelle
                dayCell.Format.LeftIndent = Unit.FromMillimeter(0);
                dayCell.Format.RightIndent = Unit.FromMillimeter(0);
            }
        }

        /// <summary>
        /// Sortiert Angebote nach alphanumerischer Reihenfolge der Basis-Pattern:
        /// Zuerst [AbkürzungAngebotstyp]1, [AbkürzungAngebotstyp]2, [AbkürzungAngebotstyp]3, 
        /// dann [AbkürzungAngebotstyp]4, [AbkürzungAngebotstyp]5, [AbkürzungAngebotstyp]6, etc.
        /// Angebote innerhalb eines Musters werden alphabetisch sortiert.
        /// </summary>
        private List<Offering> SortOfferingsByPattern(List<Offering> offerings)
        {
            // Gruppiere nach Basis-Pattern (die ersten Zeichen + Zahl)
            var groupedByPattern = new Dictionary<string, List<Offering>>();
            
            // Offerings are bucketed by ExtractBasePattern, so variants such as "AG1A" and "AG1B"
            // share the key "AG1".
            foreach (var offering in offerings)
            {
                string pattern = ExtractBasePattern(offering.Acronym);
                if (!groupedByPattern.ContainsKey(pattern))
                {
                    groupedByPattern[pattern] = new List<Offering>();
                }
                groupedByPattern[pattern].Add(offering);
            }
            
            // Sortiere die Pattern-Gruppen alphanumerisch und innerhalb jeder Gruppe alphabetisch
            var sortedResult = new List<Offering>();
            
            // Keys are ordered as plain strings, not as numbers. For acronyms AG2, AG10, AG1B and
            // AG1A the result is AG1A, AG1B, AG10, AG2.
            foreach (var patternGroup in groupedByPattern.OrderBy(g => g.Key))
            {
                // Innerhalb einer Pattern-Gruppe alphabetisch sortieren
                var sortedInGroup = patternGroup.Value.OrderBy(o => o.Acronym).ToList();
                sortedResult.AddRange(sortedInGroup);
            }
            
            return sortedResult;
        }
        
        /// <summary>
        /// Extrahiert das Basis-Pattern aus einem Angebots-Akronym.
        /// Z.B. "AG1" -> "AG1", "AG15" -> "AG15", "Lernzeit2A" -> "Lernzeit2"
        /// </summary>
        private string ExtractBasePattern(string acronym)
        {
            // Null and empty acronyms map to "", so they all share one bucket, and it sorts first.
            if (string.IsNullOrEmpty(acronym))
                return acronym ?? "";
            
            // Suche nach dem Muster: Buchstaben + Zahl(en) am Anfang
            var match = Regex.Match(acronym, @"^([A-Za-z]+\d+)");
            // Leading letters followed by digits form the key, and anything after the digits is
            // dropped, e.g. "AG12b" gives "AG12".
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            
            // Fallback: Nur Buchstaben am Anfang
            match = Regex.Match(acronym, @"^([A-Za-z]+)");
            // Letters not directly followed by a digit keep only the letter run, e.g. "AG-Sport"
            // gives "AG". An acronym that starts with a digit or any other sign is used whole.
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            
            // Fallback: Komplettes Akronym
            return acronym;
        }

        private Color GetOfferingTypeColor(OfferingType offeringType)
        {
            switch (offeringType)
            {
                case OfferingType.Ganztag:
                    return ToMigraDocColor(configuration.GroupBackgroundColor);
                case OfferingType.Lunch:
                    return ToMigraDocColor(configuration.LunchBackgroundColor);
                case OfferingType.Lernzeit:
                    return ToMigraDocColor(configuration.LearntimeBackgroundColor);
                case OfferingType.AG:
                    return ToMigraDocColor(configuration.AgBackgroundColor);
                default:
                    return Colors.White;
            }
        }

        private Color GetTeacherColor(Teacher teacher)
        {
            // The color is read only from "#" followed by exactly six characters, e.g. "#FF8000"
            // gives red 255, green 128, blue 0. Three-digit forms, color names and other strings
            // fall through to the default.
            if (!string.IsNullOrEmpty(teacher.Color))
            {
                try
                {
                    if (teacher.Color.StartsWith("#"))
                    {
                        string colorString = teacher.Color.Substring(1);
                        if (colorString.Length == 6)
                        {
                            byte r = Convert.ToByte(colorString.Substring(0, 2), 16);
                            byte g = Convert.ToByte(colorString.Substring(2, 2), 16);
                            byte b = Convert.ToByte(colorString.Substring(4, 2), 16);
                            return new Color(r, g, b);
                        }
                    }
                }
                catch
                {
                }
            }

            // Invalid hex digits make Convert.ToByte throw, and the empty catch sends that case
            // here too. The default is light gray (240, 240, 240) when used as a background, or
            // black when used as a text color.
            return configuration.UseTeacherBackgroundColor ? new Color(240, 240, 240) : Colors.Black;
        }
        
        // Hilfsmethode, um eine Kontrastfarbe zu einer Hintergrundfarbe zu bestimmen
        private Color GetContrastColor(Color backgroundColor)
        {
            // Berechne Helligkeit der Hintergrundfarbe (Perceived brightness)
            double brightness = (backgroundColor.R * 0.299 + backgroundColor.G * 0.587 + backgroundColor.B * 0.114);
            
            // Bei dunklem Hintergrund weiße Schrift, bei hellem Hintergrund schwarze Schrift
            return brightness > 128 ? Colors.Black : Colors.White;
        }

        private string GetOfferingTypeDisplay(OfferingType offeringType)
        {
            return offeringType.GetDescription();
        }

        private string GetTimeRangeForOfferingType(OfferingType offeringType)
        {
            // The == true comparison turns a null configuration or a null OfferingTimes into
            // false, so a missing entry gives an empty string and no time line.
            if (configuration?.OfferingTimes?.ContainsKey(offeringType) == true)
            {
                return configuration.OfferingTimes[offeringType].TimeRange;
            }
            return string.Empty;
        }

        private bool ShouldShowOfferingType(OfferingType offeringType)
        {
            switch (offeringType)
            {
                case OfferingType.Ganztag:
                    // Ganztag rows appear only when ShowGroupUntil13 is set, and a null
                    // configuration hides them; every other type is always shown.
                    return configuration?.ShowGroupUntil13 == true;
                case OfferingType.Lunch:
                case OfferingType.Lernzeit:
                case OfferingType.AG:
                    return true;
                default:
                    return true;
            }
        }
    }
}
