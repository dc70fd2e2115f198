/*
 * Builds a landscape document of weekly route cards, one for each student with at least one
 * participation. Each card is a table with a column per weekday and a row per weekly offering type. For
 * every student the table is filled from the per-day offering lists through AddCardRow and
 * ToDetailString, then measured and placed either on the current page or after a page break. The
 * vertical space used on the page is tracked in currentY alongside a count of cards. A new page
 * starts when the next card would not fit or when the configured number of cards per page is
 * reached.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;

namespace GTP.Printer
{
    public partial class RouteCardPrinter : AbstractPrinter
    {
        private IEnumerable<Student> students;
        private IEnumerable<Offering> offerings;
        private Configuration configuration;

        public RouteCardPrinter(Configuration configuration, IEnumerable<Student> students, IEnumerable<Offering> offerings, string licenceOwner)
            : base(configuration, licenceOwner)
        {
            this.configuration = configuration;
            this.students = students;
            this.offerings = offerings;
        }

        public override Document Print(GTPOrientation orientation)
        {
            return GenerateDocument(GTPOrientation.LANDSCAPE);
        }


        /// <summary>
        /// Each offering becomes one block of lines: its name (or its acronym when the name is
        /// empty), then an optional time line and an optional room line in parentheses. Blocks are
        /// joined with line feeds and sorted by type and then by name, so "Chor" in room "A12" with
        /// times switched off gives "Chor\n(A12)". An empty list gives an empty string.
        /// </summary>
        private string ToDetailString(IEnumerable<Offering> offerings)
        {
            return string.Join(
                "\n",
                offerings.OrderBy(o => o.OfferingType).ThenBy(o => o.Name).Select(o =>
                {
                    string offeringName = string.IsNullOrEmpty(o.Name) ? o.Acronym : o.Name;

                    string timeString = "";
                    if (configuration.ShowTimesOnRouteCard)
                    {
                        var timeRange = GTP.Utils.OfferingTimeResolver.FormatEffectiveRange(o, configuration.OfferingTimes);
                        // The time line is added only when the resolver returns non-blank text, so
                        // offerings without a configured time show no empty line.
                        if (!string.IsNullOrWhiteSpace(timeRange))
                        {
                            timeString = "\n" + timeRange;
                        }
                    }

                    string? placeString = string.IsNullOrEmpty(o.Room) ? "" : "\n(" + o.Room + ")";

                    return offeringName + timeString + placeString;
                })
            );
        }

        private Document GenerateDocument(GTPOrientation orientation)
        {
            Document document = PrepareDocument(orientation);

            // Ermittle die Höhe und Breite der verfügbaren Seite
            int routeCardsIndex = 0;
            bool isFirstStudent = true;
            double currentY = 0;
            // Page height and width are read once from the last section and used for every card.
            double pageHeight = GetPageHeight(document.LastSection);
            double pageWidth = GetPageWidth(document.LastSection);

            // Gehe durch studentenliste
            foreach (var student in students.Where((s) => s.Participations.Any()).OrderBy(e => e.LastName).OrderBy(e => e.SchoolClass?.Name))
            {
                // The Friday column is decided per student, so cards in one document can have four
                // or five columns.
                bool hasFriday = student.OfferingsFriday.Count != 0;
                var columns = new List<RawColumn>() {
                    new RawColumn() { Header = "Mo", Alignment = ParagraphAlignment.Left },
                    new RawColumn() { Header = "Di", Alignment = ParagraphAlignment.Left },
                    new RawColumn() { Header = "Mi", Alignment = ParagraphAlignment.Left },
                    new RawColumn() { Header = "Do", Alignment = ParagraphAlignment.Left }
                };

                if (hasFriday)
                {
                    columns.Add(new RawColumn() { Header = "Fr", Alignment = ParagraphAlignment.Left });
                }

                RawTable rawTable = new RawTable(columns, null);

                // Every card gets one row per weekly offering type, in the order GetOrderedOfferingTypes
                // gives, even when the student has nothing of that type.
                foreach (var offeringType in GetOrderedOfferingTypes())
                {
                    AddCardRow(student, hasFriday, rawTable, offeringType);
                }

                // The heading is the class name, a space, then "LastName, FirstName"; a student
                // without a class gets a heading that starts with a space.
                string heading = (student.SchoolClass != null ? student.SchoolClass.Name : "") + " " + student.LastName + ", " + student.FirstName;

                double routeCardHeight = CalculateRouteCardHeight(heading, rawTable, pageWidth);

                // Starte eine neue Seite wenn die aktuelle voll ist
                bool pageBreakAdded = false;
                // The first card is never moved to a new page, even when it is taller than the
                // remaining space.
                if (!isFirstStudent && currentY + routeCardHeight > pageHeight)
                {
                    pageBreakAdded = true;
                }

                if (pageBreakAdded)
                {
                    document.LastSection.AddPageBreak();
                    currentY = 0;
                    routeCardsIndex = 0;
                }

                AddSubHeading(document, heading, true);
                AddCompleteTable(document, rawTable, true, isFirstStudent, null, true);

                currentY += routeCardHeight;

                // A setting of zero or less falls back to four cards per page.
                int cardsPerPage = configuration.RouteCardsPerPage > 0 ? configuration.RouteCardsPerPage : 4;

                // The last student gets no gap paragraph and no count-based page break, so the
                // document ends with that card.
                if (student != students.Where((s) => s.Participations.Any()).OrderBy(e => e.LastName).OrderBy(e => e.SchoolClass?.Name).Last())
                {
                    // Füge einen Zeilenumbruch ein, um den Abstand zwischen den Kärtchen zu erhöhen
                    Paragraph spaceParagraph = document.LastSection.AddParagraph();
                    if (cardsPerPage < 4)
                    {
                        spaceParagraph.AddLineBreak();
                    }
                    spaceParagraph.AddLineBreak();
                    // The added height is a fixed estimate for the line breaks: two breaks count
                    // as 24 when there are fewer than four cards per page, otherwise one break
                    // counts as 12.
                    double additionalSpace = cardsPerPage < 4 ? 24 : 12;
                    currentY += additionalSpace;

                    if (!pageBreakAdded)
                    {
                        routeCardsIndex++;
                        // For example, with three cards per page the third counted card forces a
                        // page break and resets both counters.
                        if (routeCardsIndex % cardsPerPage == 0)
                        {
                            document.LastSection.AddPageBreak();
                            currentY = 0;
                            routeCardsIndex = 0;
                        }
                    }
                }

                isFirstStudent = false;
            }

            return document;
        }
        /// <summary>
        /// The weekly offering types, ordered by their configured start time; types without a
        /// usable time come last, in their enum order. The day-offering types are left out: a
        /// route card lists weekly participations, which never hold day offerings.
        /// </summary>
        private IEnumerable<OfferingType> GetOrderedOfferingTypes()
        {
            return Enum.GetValues<OfferingType>()
                .Where(t => t is not (OfferingType.TageFixedSchedule or OfferingType.TageAdHoc))
                .OrderBy(GetStartMinutes);
        }

        /// <summary>
        /// Turns the configured start time of an offering type into minutes since midnight, so
        /// "13:30" gives 810; a missing configuration, a missing entry or an unparsable time gives
        /// int.MaxValue.
        /// </summary>
        private int GetStartMinutes(OfferingType offeringType)
        {
            if (configuration?.OfferingTimes != null &&
                configuration.OfferingTimes.TryGetValue(offeringType, out var cfg) &&
                cfg != null &&
                TimeSpan.TryParse(cfg.StartTime, out var ts))
                return (int)ts.TotalMinutes;

            // Unparsbar -> ganz nach hinten, damit unbekannte Slots am Ende stehen
            return int.MaxValue;
        }

        /// <summary>
        /// Adds one row with a cell per weekday, each holding that day's offerings of the given
        /// type. Passing true for useFriday on a four-column table makes AddRow throw, because the
        /// row then has five cells.
        /// </summary>
        private void AddCardRow(Student student, bool useFriday, RawTable rawTable, OfferingType offeringType)
        {
            RawRow row = new RawRow();

            row.Cells.Add(
                ToDetailString(from o in student.OfferingsMonday orderby o.Name where o.OfferingType == offeringType select o)
            );

            row.Cells.Add(
                ToDetailString(from o in student.OfferingsTuesday orderby o.Name where o.OfferingType == offeringType select o)
            );

            row.Cells.Add(
                ToDetailString(from o in student.OfferingsWednesday orderby o.Name where o.OfferingType == offeringType select o)
            );

            row.Cells.Add(
                ToDetailString(from o in student.OfferingsThursday orderby o.Name where o.OfferingType == offeringType select o)
            );

            if (useFriday)
            {
                row.Cells.Add(
                    ToDetailString(from o in student.OfferingsFriday orderby o.Name where o.OfferingType == offeringType select o)
                );
            }

            rawTable.AddRow(row);
        }

        private int bjj(OfferingType t)
        {
            return GetStartMinutes(t);
        }
    }
}
