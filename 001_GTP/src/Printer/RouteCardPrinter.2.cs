/*
 * Builds a document of route cards, one card per student who has at least one participation. Each
 * card is a heading plus a table with Monday to Thursday columns, and a Friday column only when
 * the student has Friday offerings. The table has one row for each of four offering types, and
 * each cell lists offering names with their rooms. While cards are added, an estimated running
 * height and a per-page card count decide where page breaks go.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using MigraDoc.DocumentObjectModel;

namespace GTP.Printer;

public class RouteCardPrinter : AbstractPrinter
{
    private IEnumerable<Student> students;
    private IEnumerable<Offering> offerings;
    private readonly Configuration configuration;

    public RouteCardPrinter(Configuration configuration, IEnumerable<Student> students,
        IEnumerable<Offering> offerings, string licenceOwner) : base(configuration, licenceOwner)
    {
        this.configuration = configuration;
        this.students = students;
        this.offerings = offerings;
    }

    /// <summary>
    /// The orientation argument is not used; cards are always laid out in landscape.
    /// </summary>
    public override Document Print(GTPOrientation orientation)
    {
        return GenerateDocument(GTPOrientation.LANDSCAPE);
    }

    private string ToDetailString(IEnumerable<Offering> offerings)
    {
        // Offerings are sorted by type and then by name, and each one falls back to its Acronym
        // when Name is empty. A room goes on its own line in parentheses, e.g. "Chor\n(A12)", and
        // entries are joined by newlines. An empty sequence gives an empty cell.
        return string.Join("\n",
            offerings.OrderBy<Offering, OfferingType>((Offering o) => o.OfferingType)
                .ThenBy((Offering o) => o.Name).Select(o =>
                    $"{(string.IsNullOrEmpty(o.Name) ? o.Acronym : o.Name)}{(string.IsNullOrEmpty(o.Room) ? "" : "\n(" + o.Room + ")")}"));
    }

    private Document GenerateDocument(GTPOrientation orientation)
    {
        Document document = PrepareDocument(orientation);
        int printedCount = 0;
        bool isFirstIteration = true;
        double currentY = 0;
        
        double pageHeight = GetPageHeight(document.LastSection);
        double pageWidth = GetPageWidth(document.LastSection);

        // The second OrderBy is the primary key and the stable sort keeps the last-name order
        // inside each class, so 3b Adam, 3a Meier, 3a Bauer print as 3a Bauer, 3a Meier, 3b Adam.
        // Students with a null class sort first.
        foreach (Student student in students.Where(s => s.Participations.Any()).OrderBy(s => s.LastName).OrderBy(s => s.SchoolClass?.Name))
        {
            // AddCardRow receives the same flag, so every row has exactly as many cells as the
            // table has columns.
            bool hasFridayOfferings = student.OfferingsFriday.Count != 0;
            List<RawColumn> list = new List<RawColumn>
            {
                new RawColumn
                {
                    Header = "Mo", Alignment = ParagraphAlignment.Left
                },
                new RawColumn
                {
                    Header = "Di", Alignment = ParagraphAlignment.Left
                },
                new RawColumn
                {
                    Header = "Mi", Alignment = ParagraphAlignment.Left
                },
                new RawColumn
                {
                    Header = "Do", Alignment = ParagraphAlignment.Left
                }
            };
            if (hasFridayOfferings)
            {
                list.Add(new RawColumn
                {
                    Header = "Fr", Alignment = ParagraphAlignment.Left
                });
            }

            // The table gets no heading of its own; the heading is added separately as a
            // subheading.
            RawTable rawTable = new RawTable(list, null);
            AddCardRow(student, hasFridayOfferings, rawTable, OfferingType.SONDER_OFFERING);
            AddCardRow(student, hasFridayOfferings, rawTable, OfferingType.SCHIEDS_OFFERING);
            AddCardRow(student, hasFridayOfferings, rawTable, OfferingType.FOERDER_OFFERING);
            AddCardRow(student, hasFridayOfferings, rawTable, OfferingType.BUILD_IN_OFFERING);
            // Produces a heading like "3a Meier, Anna"; without a class the heading starts with a
            // space.
            string heading = (student.SchoolClass != null ? student.SchoolClass.Name : "") + " " + student.LastName + ", " +
                             student.FirstName;
            
            // This estimate is used only to track how full the current page is.
            double tableHeight = CalculateRouteCardHeight(heading, rawTable, pageWidth);
            
            // Check if element is too high to fit in remaining space
            bool forceNewPage = false;
            // The first card never forces a break, even when it is taller than the page.
            if (!isFirstIteration && currentY + tableHeight > pageHeight)
            {
                forceNewPage = true;
            }
            
            if (forceNewPage)
            {
                document.LastSection.AddPageBreak();
                currentY = 0;
                printedCount = 0;
            }
            
            AddSubHeading(document, heading, true);
            AddCompleteTable(document, rawTable, true, isFirstIteration, null, true);
            
            currentY += tableHeight;
            
            // A configured value of zero or less falls back to 4 cards per page.
            int cardsPerPage = configuration.RouteCardsPerPage > 0 ? configuration.RouteCardsPerPage : 4;
            
            // Add spacing after each entry
            if (student != students.Where(s => s.Participations.Any()).OrderBy(s => s.LastName).OrderBy(s => s.SchoolClass?.Name).Last())
            {
                Paragraph spacingParagraph = document.LastSection.AddParagraph();
                // For fewer than 4 cards per page, add an extra line break (more spacing)
                if (cardsPerPage < 4)
                {
                    spacingParagraph.AddLineBreak();
                }
                // Add 1 line break for spacing
                spacingParagraph.AddLineBreak();
                
                // These heights match the paragraph above: 24 for two line breaks and 12 for one.
                double spacingHeight = cardsPerPage < 4 ? 24 : 12; // More spacing for larger cards
                currentY += spacingHeight; // Update Y position with spacing
                
                // Only count printed items and check page break if page wasn't forced
                if (!forceNewPage)
                {
                    // A card printed right after a forced break is not counted, so that page can
                    // hold up to cardsPerPage + 1 cards before this count forces a break. With 4
                    // cards per page, the fourth counted card triggers a break and resets both
                    // counters.
                    printedCount++;
                    
                    if (printedCount % cardsPerPage == 0)
                    {
                        document.LastSection.AddPageBreak();
                        currentY = 0;
                        printedCount = 0;
                    }
                }
            }
            
            isFirstIteration = false;
        }

        return document;
    }

    /// <summary>
    /// Builds one table row for one offering type, with a cell per day filtered to that type; a day
    /// with no matching offerings gives an empty cell.
    /// </summary>
    private void AddCardRow(Student student, bool useFriday, RawTable rawTable, OfferingType offeringType)
    {
        RawRow rawRow = new RawRow();
        rawRow.Cells.Add(ToDetailString(student.OfferingsMonday.Where(o => o.OfferingType == offeringType).OrderBy(o => o.Name)));
        rawRow.Cells.Add(ToDetailString(student.OfferingsTuesday.Where(o => o.OfferingType == offeringType).OrderBy(o => o.Name)));
        rawRow.Cells.Add(ToDetailString(student.OfferingsWednesday.Where(o => o.OfferingType == offeringType).OrderBy(o => o.Name)));
        rawRow.Cells.Add(ToDetailString(student.OfferingsThursday.Where(o => o.OfferingType == offeringType).OrderBy(o => o.Name)));
        if (useFriday)
        {
            rawRow.Cells.Add(ToDetailString(student.OfferingsFriday.Where(o => o.OfferingType == offeringType).OrderBy(o => o.Name)));
        }
        rawTable.AddRow(rawRow);
    }
}
