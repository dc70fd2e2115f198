/*
 * Renders the children-tab print outputs: route cards, offering lists, the all-day timetable and
 * the bus-children lists. The shared fixtures are one teacher, one class and four weekly
 * offerings, and the text is checked through PrintedPdf. Each test builds its students afresh with
 * PrintData.Student, because it attaches participations to the student; the offerings stay shared.
 * Bus marks a student as a bus child with a stop, so the bus printers' filtering and grouping can
 * be checked.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Printer;
using GTP.Types;
using MigraDoc.DocumentObjectModel.Tables;
using Xunit;
using static GTP.Tests.PrintData;

namespace GTP.Tests;

/// <summary>
/// The "Drucken" menu of the children tab (StudentView: QuickFiltersAndClassPrints, OfferingListAndLetterPrints, CodeAndBusPrints): the printers get the students,
/// offerings, configuration and licence owner the handlers pass, and the preview renders them.
/// </summary>
public class PrintStudentListTests
{
    /// <summary>
    /// Only the Monday lunch carries this teacher, so "Lehrkraft: Mül" and "M1 (Mül)" come from it.
    /// </summary>
    private static readonly Teacher Mueller = new() { Id = 7, Name = "Mül", Color = "#336699" };
    private static readonly SchoolClass C4a = new() { Id = 1, Name = "4a" };
    /// <summary>
    /// Static fields, created once for the class, with ids drawn from PrintData's shared counter.
    /// </summary>
    private static readonly Offering LunchMon = Offering("M1", Day.MONDAY, OfferingType.LUNCH, "Mittagessen Mensa", fullDay: true, teacher: Mueller);
    private static readonly Offering LunchTue = Offering("M2", Day.TUESDAY, OfferingType.LUNCH, "Mittagessen Aula", fullDay: true);
    private static readonly Offering AgTue = Offering("FB", Day.TUESDAY, OfferingType.AG, "Fussball");
    private static readonly Offering LearnFri = Offering("LZ", Day.FRIDAY, OfferingType.LEARN_TIME, "Lernzeit");
    private static readonly Offering[] Offerings = { LunchMon, LunchTue, AgTue, LearnFri };

    /// <summary>
    /// Returns a fresh default Configuration on each call, so a test that changes offering times
    /// does not affect the others.
    /// </summary>
    private static Configuration Config() => new();

    [Fact]
    public void RouteCardsByName_OneCardPerChildWithOfferings()
    {
        // StudentView.QuickFiltersAndClassPrints: the chosen students (one has no class), all offerings, portrait preview.
        var anna = Student("Anna", "Becker", C4a, LunchMon, AgTue, LearnFri);
        // A child without a class; its card shows the name with no class before it.
        var ben = Student("Ben", "Ohneklasse", null, LunchTue);
        // A child with no offerings gets no card, which ShowsNot checks.
        var idle = Student("Clara", "Leer", C4a);

        var pdf = PrintedPdf.Render(new RouteCardPrinter(Config(), new[] { anna, ben, idle }, Offerings, "Testschule").Print(GTPOrientation.PORTRAIT));

        // Both cards fit on one portrait page, and the footer names the licence owner passed in.
        Assert.Equal(1, pdf.Pages.Count);
        pdf.Shows("4a Becker, Anna", "Mo Di Mi Do Fr", "Mittagessen Mensa", "Fussball", "Lernzeit", "Ohneklasse, Ben", "Lizensiert für Testschule");
        pdf.ShowsNot("Leer");
    }

    [Fact]
    public void RouteCard_HasARowPerWeeklyOfferingType_InConfiguredTimeOrder()
    {
        var config = Config();
        // Moves AG to 11:00 so its row lands above the lunch row. The order check at the end holds
        // only if this start lies before lunch's configured start.
        config.OfferingTimes[OfferingType.AG] = new OfferingTimeConfiguration { StartTime = "11:00", DurationMinutes = 45 };
        var anna = Student("Anna", "Becker", C4a, LunchMon, AgTue);

        var document = new RouteCardPrinter(config, new[] { anna }, Offerings, "Testschule").Print(GTPOrientation.LANDSCAPE);
        // The card table is read from the unrendered document, as the last table of the last
        // section.
        var card = document.LastSection.Elements.OfType<Table>().Last();
        var pdf = PrintedPdf.Render(document);

        // Header plus Betreuung, Mittagessen, Lernzeit and AG; day offerings never sit on a weekly card.
        Assert.Equal(5, card.Rows.Count);
        // Fussball appearing before Mittagessen Mensa in reading order shows that the AG row comes
        // before the lunch row.
        Assert.True(pdf.IndexOf("Fussball") < pdf.IndexOf("Mittagessen Mensa"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LunchList_OnePagePerOffering_WithItsParticipants(bool compact)
    {
        // StudentView.OfferingListAndLetterPrints: all students with the LUNCH offerings ("Essensliste Mittag"), or the
        // compact list (OfferingList2Printer) with the same arguments.
        var anna = Student("Anna", "Becker", C4a, LunchMon, AgTue);
        var ben = Student("Ben", "Schulz", C4a, LunchTue);
        // Imported children have no "Zusatz" stored.
        ben.AddInfo = null;
        var students = new[] { anna, ben };
        // Only the two LUNCH offerings are passed, so each gets a page and the AG and learn-time
        // offerings get none.
        var lunch = Offerings.Where(o => o.OfferingType == OfferingType.LUNCH);
        AbstractPrinter printer = compact
            ? new OfferingList2Printer(Config(), students, lunch, "Testschule")
            : new OfferingListPrinter(Config(), students, lunch, "Testschule");

        var pdf = PrintedPdf.Render(printer.Print(GTPOrientation.LANDSCAPE));

        Assert.Equal(2, pdf.Pages.Count);
        // The compact list also shows the child's other offering acronyms, FB included, even
        // though only lunch offerings were passed.
        pdf.Page(0).Shows("M1 (Montag)", "Mittagessen Mensa", "Lehrkraft: Mül", compact ? "1 Becker, Anna 4a M1 FB" : "1 Becker, Anna 4a");
        // Each page lists only that offering's participants.
        pdf.Page(0).ShowsNot("Schulz");
        pdf.Page(1).Shows("M2 (Dienstag)", "1 Schulz, Ben 4a");
    }

    [Fact]
    public void AllDayTimetable_ShowsTypesWithTimesAndTeachers()
    {
        // StudentView.CodeAndBusPrints / Berichte: all offerings and teachers, landscape.
        var config = Config();
        // A GROUP_UNTIL_13 offering, added to check that it stays hidden under the default
        // configuration.
        var group = Offering("BTX", Day.MONDAY, OfferingType.GROUP_UNTIL_13, "Betreuung");

        var pdf = PrintedPdf.Render(new FulldaySchedulePrinter(config, Offerings.Append(group).ToList(), new List<Teacher> { Mueller }, "Testschule").Print(GTPOrientation.LANDSCAPE));

        Assert.Equal(1, pdf.Pages.Count);
        // The times come from the default Configuration, and each offering entry shows its acronym
        // with the teacher's name.
        pdf.Shows("Ganztags-Stundenplan", "Mittagessen", "13:00 - 13:45", "M1 (Mül)", "AG-Angebot", "FB", "LZ");
        // Betreuung shows only with ShowGroupUntil13.
        pdf.ShowsNot("BTX");
    }

    /// <summary>
    /// Pairs each menu item with its expected strings. The child with an AG lands in the row after
    /// three offerings. The child with a null stop falls under "Keine Haltestelle angegeben".
    /// </summary>
    public static TheoryData<string, string[]> BusPrints => new()
    {
        { "Buskinder-Liste", new[] { "Buskinderübersicht", "Nach 3 GT-Angeboten", "Becker, Anna (4a)" } },
        { "Buskinder-Komplettliste", new[] { "Buskinder - Komplettliste", "4a Becker Anna Linie 12 M1" } },
        { "Buskinder nach Haltestelle", new[] { "Buskinder nach Haltestelle", "Haltestelle: Linie 12", "Haltestelle: Keine Haltestelle angegeben", "4a Schulz Ben" } },
    };

    [Theory]
    [MemberData(nameof(BusPrints))]
    public void BusChildrenLists_ListOnlyBusChildren(string menuItem, string[] expected)
    {
        // StudentView.CodeAndBusPrints: every student of the view is passed; the printers keep the bus children.
        var students = new List<Student>
        {
            Bus(Student("Anna", "Becker", C4a, LunchMon, AgTue), "Linie 12"),
            Bus(Student("Ben", "Schulz", C4a, LunchTue), null),
            Student("Clara", "Fussweg", C4a, LunchMon),
        };
        // The default arm serves "Buskinder nach Haltestelle".
        AbstractPrinter printer = menuItem switch
        {
            "Buskinder-Liste" => new BusChildrenPrinter(Config(), students, "Testschule"),
            "Buskinder-Komplettliste" => new BusChildrenListPrinter(Config(), students, "Testschule"),
            _ => new BusChildrenByStopPrinter(Config(), students, "Testschule"),
        };

        var pdf = PrintedPdf.Render(printer.Print(GTPOrientation.LANDSCAPE));

        Assert.Equal(1, pdf.Pages.Count);
        pdf.Shows(expected);
        // The child who is not a bus child must appear in no list.
        pdf.ShowsNot("Fussweg");
    }

    [Fact]
    public void BusOverview_PutsEachChildInOneRow_AgBeforeLearnTimeBeforeCare()
    {
        // Monday learn-time and care offerings, used to give the children different mixes of
        // offerings.
        var learn = Offering("LZ2", Day.MONDAY, OfferingType.LEARN_TIME);
        var care = Offering("B1", Day.MONDAY, OfferingType.GROUP_UNTIL_13);
        var students = new List<Student>
        {
            Bus(Student("Anna", "Agkind", C4a, AgTue, learn), "A"),
            Bus(Student("Ben", "Lernkind", C4a, learn, care), "A"),
            Bus(Student("Cem", "Betreut", C4a, care), "A"),
            Bus(Student("Dana", "Ohneangebot", C4a), "A"),
        };

        var pdf = PrintedPdf.Render(new BusChildrenPrinter(Config(), students, "Testschule").Print(GTPOrientation.PORTRAIT));
        // Positions of the three row headings in the flattened text. A child belongs to the row
        // whose heading range contains its name.
        int afterCare = pdf.IndexOf("Nach VGS"), two = pdf.IndexOf("Nach 2 GT-Angeboten"), three = pdf.IndexOf("Nach 3 GT-Angeboten");

        // Rows: after the care group, after two offerings, after three; each child in one row only.
        Assert.InRange(pdf.IndexOf("Betreut"), afterCare, two);
        Assert.InRange(pdf.IndexOf("Ohneangebot"), afterCare, two);
        Assert.InRange(pdf.IndexOf("Lernkind"), two, three);
        // The child with AG plus learn time sits after the last heading, so AG decides the row
        // over learn time.
        Assert.True(pdf.IndexOf("Agkind") > three);
    }

    /// <summary>
    /// Marks the student as a bus child with the given stop, which may be null, and returns it for
    /// use inside collection initializers.
    /// </summary>
    private static Student Bus(Student student, string stop)
    {
        student.IsBusChild = true;
        student.BusInfo = stop;
        return student;
    }
}
