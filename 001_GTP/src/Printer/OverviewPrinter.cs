/*
 * Builds a MigraDoc document holding one table that lays out full-day offerings by weekday. The
 * table has a label column, one column per day from Monday to Thursday, and a Friday column when
 * any full-day Friday offering exists. The constructor converts the configured colours and keeps
 * the student and offering lists. Print hands off to GenerateDocument, which sorts the offerings,
 * adds the heading, columns and header row, then appends row blocks. Each block covers one
 * acronym: a merged label cell, and for each day with a matching offering, the teacher's name
 * above a head count of students. Clubs get an extra middle row for the offering's name.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;

namespace GTP.Printer;

/// <summary>
/// Prints the full-day overview as a single table with one block of rows per distinct acronym.
/// Blocks come in a fixed order: groups, lunch, study time, then AGs (clubs).
/// </summary>
public class OverviewPrinter : AbstractPrinter
{
    protected bool showGroupUntil13;
    /// <summary>
    /// Block colours, converted once in the constructor; each block type shades its label cell and
    /// the top cell of every day it has an offering.
    /// </summary>
    protected Color    agBackgroundColor;
    protected Color    lunchBackgroundColor;
    protected Color    learntimeBackgroundColor;
    protected Color    groupBackgroundColor;
    
    /// <summary>
    /// Students whose per-day offering lists are searched for the head counts; the list is only
    /// read.
    /// </summary>
    private List<Student> students;
    /// <summary>
    /// All offerings; GenerateDocument replaces this field with an acronym-sorted copy before
    /// reading it.
    /// </summary>
    private List<Offering> offerings;

    /// <summary>
    ///     Creates a new instance of the OverviewPrinter class.
    /// </summary>
    /// <param name="configuration">Configuration</param>
    /// <param name="students">Students</param>
    /// <param name="offerings">Offerings</param>
    /// <param name="licenceOwner">Licence owner</param>
    public OverviewPrinter(Configuration configuration, List<Student> students,
        List<Offering> offerings, string licenceOwner) : base(configuration, licenceOwner)
    {
        showGroupUntil13       = configuration.ShowGroupUntil13;
        // Colours are converted once here, so a later change to the configuration object does not
        // reach this printer's output.
        agBackgroundColor         = ToMigraDocColor(configuration.AgBackgroundColor);
        lunchBackgroundColor      = ToMigraDocColor(configuration.LunchBackgroundColor);
        learntimeBackgroundColor  = ToMigraDocColor(configuration.LearntimeBackgroundColor);
        groupBackgroundColor      = ToMigraDocColor(configuration.GroupBackgroundColor);

        // Both lists are kept by reference; GenerateDocument swaps the offerings field for a new
        // sorted list rather than reordering the caller's list.
        this.students  = students;
        this.offerings = offerings;
    }

    /// <summary>
    ///     Print overview of full-day offerings.
    /// </summary>
    /// <param name="orientation">Orientation (portrait or landscape).</param>
    /// <returns>Generated document.</returns>
    override public Document Print(GTPOrientation orientation)
    {
        // Orientation passes straight through; all layout work happens in GenerateDocument.
        return GenerateDocument(orientation);
    } // Print()

    /// <summary>
    ///     Generate document.
    /// </summary>
    /// <param name="orientation">Orientation (portrait or landscape).</param>
    /// <returns>Generated document</returns>
    private Document GenerateDocument(GTPOrientation orientation)
    {
        // Sorting first makes each block list its acronyms alphabetically, since Distinct keeps
        // first-seen order; e.g. offerings G2, G1, G2 yield blocks G1 then G2. OrderBy is stable,
        // so among offerings sharing an acronym and day, the earlier one in the given list wins
        // the FirstOrDefault lookups below.
        offerings = offerings.OrderBy(o => o.Acronym).ToList();
        
        // This flag controls both the sixth column and the Friday header. The Friday lookups below
        // use the same Day.FRIDAY and FullDay test, so a Friday cell (index 5) is only written
        // when this flag is true and the column exists.
        var hasFullDayOfferings = offerings.Where(o => o.Day == Day.FRIDAY && o.FullDay).Any();
        
        // The heading and table are added after PrepareDocument, into the section it leaves last.
        Document document = PrepareDocument(orientation);
        AddHeading(document, document.LastSection, "Ganztagsübersicht", true, true);
        
        Table table = AddTable(document);
        
        // All columns are added before the first AddRow, since each MigraDoc row is created with
        // one cell per existing column. The label column is 3 cm and each day column 5 cm, giving
        // 23 cm in all, or 28 cm with Friday.
        Column day0Column = table.AddColumn(Unit.FromCentimeter(3));
        day0Column.Format.Alignment = ParagraphAlignment.Center;
        day0Column.Borders.Left.Width = 1.5;

        Column dayColumn1 = table.AddColumn(Unit.FromCentimeter(5));
        dayColumn1.Format.Alignment = ParagraphAlignment.Center;
        dayColumn1.Borders.Left.Width = 1.5;

        Column dayColumn2 = table.AddColumn(Unit.FromCentimeter(5));
        dayColumn2.Format.Alignment = ParagraphAlignment.Center;
        dayColumn2.Borders.Left.Width = 1.5;

        Column dayColumn3 = table.AddColumn(Unit.FromCentimeter(5));
        dayColumn3.Format.Alignment = ParagraphAlignment.Center;
        dayColumn3.Borders.Left.Width = 1.5;

        Column dayColumn4 = table.AddColumn(Unit.FromCentimeter(5));
        dayColumn4.Format.Alignment = ParagraphAlignment.Center;
        dayColumn4.Borders.Left.Width = 1.5;
        // The right border on Thursday closes the table when there is no Friday column; with
        // Friday, that column draws its own right edge as well.
        dayColumn4.Borders.Right.Width = 1.5;

        if (hasFullDayOfferings)
        {
	        Column dayColumn5 = table.AddColumn(Unit.FromCentimeter(5));
	        dayColumn5.Format.Alignment = ParagraphAlignment.Center;
	        dayColumn5.Borders.Left.Width = 1.5;
	        dayColumn5.Borders.Right.Width = 1.5;
        }
        
		// Add header
        Row row = table.AddRow();
        // Thick top and bottom borders frame the header row; body blocks reuse the 1.5 width on
        // their last row to separate one acronym from the next.
        row.Borders.Bottom.Width = 1.5;
        row.Borders.Top.Width = 1.5;
        row.Format.Font.Bold = true;
        row.TopPadding = 4;
        row.BottomPadding = 4;
        row.Shading.Color = headerRowBackgroundColor;
        // The colour is set on the shared header font before the AddFormattedText calls below, so
        // every day name is written with it.
        _fontHeaderCells.Color = headerRowForegroundColor;
        
        // The label column's header stays empty; its body cells hold the acronyms.
        row.Cells[0].AddParagraph().AddText("");
	    row.Cells[1].AddParagraph().AddFormattedText("Montag", _fontHeaderCells);
        row.Cells[2].AddParagraph().AddFormattedText("Dienstag", _fontHeaderCells);
        row.Cells[3].AddParagraph().AddFormattedText("Mittwoch", _fontHeaderCells);
        row.Cells[4].AddParagraph().AddFormattedText("Donnerstag", _fontHeaderCells);
        if (hasFullDayOfferings)
        {
        	row.Cells[5].AddParagraph().AddFormattedText("Freitag", _fontHeaderCells);
        }
        
        // Body
        _fontCells.Color = Colors.Black;
        // Group block: one pair of rows per distinct acronym among full-day GROUP_UNTIL_13
        // offerings, each acronym once even if it runs on several days. The day lookups inside
        // match on acronym, day and FullDay only, not on type.
        foreach (var distinctAcronym in offerings.Where(o => o.OfferingType == OfferingType.GROUP_UNTIL_13 && o.FullDay)
	        .Select(o => o.Acronym)
			.Distinct())
        {
            // The first row of the pair takes teacher names, the second head counts; only the
            // second gets the thick bottom border, so the pair reads as one block.
            Row rowAcronym  = table.AddRow();
            Row rowTeachers = table.AddRow();
            rowTeachers.Borders.Bottom.Width = 1.5;
            // Padding of 1 keeps body rows compact, against 4 in the header row.
            rowAcronym.BottomPadding = 1;
            rowAcronym.TopPadding = 1;
            rowTeachers.BottomPadding = 1;
            rowTeachers.TopPadding = 1;
            rowAcronym.Format.Font.Bold = true;
            rowAcronym[0].AddParagraph().AddFormattedText(distinctAcronym, _fontCells);
            // MergeDown = 1 spans this cell over the count row too, so the label sits vertically
            // centred across both rows and the count row's own label cell stays hidden.
            rowAcronym[0].MergeDown = 1;
            rowAcronym[0].Shading.Color = groupBackgroundColor;
            rowAcronym[0].VerticalAlignment = VerticalAlignment.Center;

            // Monday
            var offering =
				offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.MONDAY && o.FullDay).FirstOrDefault();
            // A day with no matching offering leaves both cells empty and unshaded, marking the
            // acronym as not running that day. An offering with no teacher still gets a shaded
            // cell, just with empty text.
            if (offering is not null)
            {
                rowAcronym[1].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                rowAcronym[1].Shading.Color = groupBackgroundColor;
                // The count is of students, not enrolments: a student counts once if any of their
                // Monday offerings has this acronym, whatever its type or FullDay flag. E.g. with
                // three students, two of whom list a Monday offering with this acronym, the cell
                // reads 2 Kinder.
                rowTeachers[1].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsMonday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Tuesday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.TUESDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                rowAcronym[2].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                rowAcronym[2].Shading.Color = groupBackgroundColor;
                // Same counting rule, applied to each student's Tuesday list.
                rowTeachers[2].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsTuesday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Wednesday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.WEDNESDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                rowAcronym[3].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                rowAcronym[3].Shading.Color = groupBackgroundColor;
                rowTeachers[3].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsWednesday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Thursday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.THURSDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                rowAcronym[4].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                rowAcronym[4].Shading.Color = groupBackgroundColor;
                // Thursday is the last day that always has a column; its cells sit at index 4.
                rowTeachers[4].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsThursday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }
            
            // Friday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.FRIDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                rowAcronym[5].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                rowAcronym[5].Shading.Color = groupBackgroundColor;
                // Friday counts read each student's Friday list, written into the sixth column.
                rowTeachers[5].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsFriday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }            
        }
        
        // Lunch block: the same two-row layout as the groups, drawn from full-day LUNCH offerings
        // and shaded with the lunch colour.
        foreach (var distinctAcronym in offerings.Where(o => o.OfferingType == OfferingType.LUNCH && o.FullDay)
	        .Select(o => o.Acronym)
			.Distinct())
        {
            Row eatingAcronym  = table.AddRow();
            Row eatingTeachers = table.AddRow();
            eatingTeachers.Borders.Bottom.Width = 1.5;
            eatingAcronym.BottomPadding = 1;
            eatingAcronym.TopPadding = 1;
            eatingTeachers.BottomPadding = 1;
            eatingTeachers.TopPadding = 1;
            eatingAcronym.Format.Font.Bold = true;
            eatingAcronym[0].AddParagraph().AddFormattedText(distinctAcronym, _fontCells);
            // The label spans both rows of the lunch pair.
            eatingAcronym[0].MergeDown = 1;
            eatingAcronym[0].Shading.Color = lunchBackgroundColor;
            eatingAcronym[0].VerticalAlignment = VerticalAlignment.Center;

            // Monday
            var offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.MONDAY && o.FullDay).FirstOrDefault();
            // As with groups, an absent day leaves the pair's cells empty; the teacher cell is
            // shaded only when an offering is found.
            if (offering is not null)
            {
                eatingAcronym[1].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                eatingAcronym[1].Shading.Color = lunchBackgroundColor;
                // Head count uses the students' Monday lists, matched on acronym only.
                eatingTeachers[1].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsMonday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Tuesday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.TUESDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                eatingAcronym[2].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                eatingAcronym[2].Shading.Color = lunchBackgroundColor;
                eatingTeachers[2].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsTuesday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Wednesday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.WEDNESDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                eatingAcronym[3].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                eatingAcronym[3].Shading.Color = lunchBackgroundColor;
                eatingTeachers[3].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsWednesday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Thursday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.THURSDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                eatingAcronym[4].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                eatingAcronym[4].Shading.Color =  lunchBackgroundColor;
                eatingTeachers[4].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsThursday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }
            
            // Friday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.FRIDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                eatingAcronym[5].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                eatingAcronym[5].Shading.Color =  lunchBackgroundColor;
                eatingTeachers[5].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsFriday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }
        }
        
        // Study-time blocks (LEARN_TIME) use the study-time colour. The layout is the
        // same two-row pair.
        foreach (var distinctAcronym in offerings.Where(o => o.OfferingType == OfferingType.LEARN_TIME && o.FullDay)
	        .Select(o => o.Acronym)
			.Distinct())
        {
            // Row pair for one study-time acronym; only the count row carries the closing border.
            Row learntimeAcronym  = table.AddRow();
            Row learntimeTeachers = table.AddRow();
            learntimeTeachers.Borders.Bottom.Width = 1.5;
            learntimeAcronym.BottomPadding = 1;
            learntimeAcronym.TopPadding = 1;
            learntimeTeachers.BottomPadding = 1;
            learntimeTeachers.TopPadding = 1;
            learntimeAcronym.Format.Font.Bold = true;
            learntimeAcronym[0].AddParagraph().AddFormattedText(distinctAcronym, _fontCells);
            // The label is merged over the two rows, as in the group and lunch blocks.
            learntimeAcronym[0].MergeDown = 1;
            learntimeAcronym[0].Shading.Color = learntimeBackgroundColor;
            learntimeAcronym[0].VerticalAlignment = VerticalAlignment.Center;

            // Monday
            var offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.MONDAY && o.FullDay).FirstOrDefault();
            // When no full-day study-time offering with this acronym exists on Monday, the Monday
            // cells stay blank.
            if (offering is not null)
            {
                learntimeAcronym[1].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                learntimeAcronym[1].Shading.Color = learntimeBackgroundColor;
                learntimeTeachers[1].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsMonday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Tuesday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.TUESDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                learntimeAcronym[2].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                learntimeAcronym[2].Shading.Color = learntimeBackgroundColor;
                learntimeTeachers[2].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsTuesday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Wednesday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.WEDNESDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                learntimeAcronym[3].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                learntimeAcronym[3].Shading.Color = learntimeBackgroundColor;
                learntimeTeachers[3].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsWednesday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Thursday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.THURSDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                learntimeAcronym[4].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                learntimeAcronym[4].Shading.Color = learntimeBackgroundColor;
                learntimeTeachers[4].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsThursday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }
            
            // Friday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.FRIDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                learntimeAcronym[5].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                learntimeAcronym[5].Shading.Color = learntimeBackgroundColor;
                learntimeTeachers[5].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsFriday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }
        }
        
        // Club (AG) blocks use three rows instead of two: teacher name, offering name, then head
        // count.
        foreach (var distinctAcronym in offerings.Where(o => o.OfferingType == OfferingType.AG && o.FullDay)
	        .Select(o => o.Acronym)
			.Distinct())
        {
            Row agAcronym  = table.AddRow();
            Row agLocation = table.AddRow();
            // Only the third row gets the thick bottom border, closing the three-row block.
            Row agTeachers = table.AddRow();
            agTeachers.Borders.Bottom.Width = 1.5;
            agAcronym.BottomPadding = 1;
            agAcronym.TopPadding = 1;
            agLocation.BottomPadding = 1;
            agLocation.TopPadding = 1;
            agTeachers.BottomPadding = 1;
            agTeachers.TopPadding = 1;
            agAcronym.Format.Font.Bold = true;
            agAcronym[0].AddParagraph().AddFormattedText(distinctAcronym, _fontCells);
            // MergeDown = 2 spans the label over all three rows; with 1, the label would stop
            // above the count row and leave that row's left cell visible and empty.
            agAcronym[0].MergeDown = 2;
            agAcronym[0].Shading.Color = agBackgroundColor;
            agAcronym[0].VerticalAlignment = VerticalAlignment.Center;

            // Monday
            var offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.MONDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                agAcronym[1].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                agAcronym[1].Shading.Color = agBackgroundColor;
                // The middle row shows the offering's Name, or empty text when it is null; like
                // the count row, it is left unshaded.
                agLocation[1].AddParagraph().AddFormattedText(offering.Name ?? "", _fontCells);
                // The count rule matches the other blocks: students whose Monday list holds any
                // offering with this acronym.
                agTeachers[1].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsMonday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Tuesday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.TUESDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                agAcronym[2].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                agAcronym[2].Shading.Color = agBackgroundColor;
                agLocation[2].AddParagraph().AddFormattedText(offering.Name ?? "", _fontCells);
                agTeachers[2].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsTuesday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Wednesday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.WEDNESDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                agAcronym[3].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                agAcronym[3].Shading.Color = agBackgroundColor;
                agLocation[3].AddParagraph().AddFormattedText(offering.Name ?? "", _fontCells);
                agTeachers[3].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsWednesday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }

            // Thursday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.THURSDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                agAcronym[4].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                agAcronym[4].Shading.Color = agBackgroundColor;
                agLocation[4].AddParagraph().AddFormattedText(offering.Name ?? "", _fontCells);
                agTeachers[4].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsThursday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }
            
            // Friday
            offering = offerings.Where(o => o.Acronym == distinctAcronym && o.Day == Day.FRIDAY && o.FullDay).FirstOrDefault();
            if (offering is not null)
            {
                agAcronym[5].AddParagraph().AddFormattedText(offering.Teacher is null ? "" : offering.Teacher.Name, _fontCells);
                agAcronym[5].Shading.Color = agBackgroundColor;
                // Friday fills the same three rows, at index 5.
                agLocation[5].AddParagraph().AddFormattedText(offering.Name ?? "", _fontCells);
                agTeachers[5].AddParagraph().AddFormattedText(students.Where(s => s.OfferingsFriday.Any(o => o.Acronym == distinctAcronym)).Count().ToString() + " Kinder", _fontCells);
            }
        }

        // Only the document object model is built here; no rendering takes place in this method.
        return document;
    } // GenerateDocument()
} // OverviewPrinter
